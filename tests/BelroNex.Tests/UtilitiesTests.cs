/*
 * Exercises the library's helpers with fixed inputs: serial and activation keys, path
 * classification and conversion, FTP-safe names, binary file comparison, version packing, a nested
 * processing guard, the keyed task queue, the clipboard wrapper and Tag reading. Most are
 * table-driven theories that compare one call's result with an expected value. The task-queue
 * tests track live work with interlocked counters to measure the largest parallelism seen. They
 * also stop and dispose the queue while work is running or still waiting for the global gate.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelroNex.Extensions;
using BelroNex.Helpers;
using Xunit;

namespace BelroNex.Tests
{
	public class UtilitiesTests
	{
		[Fact]
		public void ActivationKeyComesFromSerial()
		{
			// The key derived from a serial validates only with that exact serial; an empty serial
			// gives an empty key and does not validate.
			Assert.Equal("2523-7720-95", KeyUtilities.SKeyFromSSerial("1234-5678-90"));
			Assert.Equal(1, KeyUtilities.ValidateSerialAndAKey("1234-5678-90", "2523-7720-95"));
			Assert.Equal(0, KeyUtilities.ValidateSerialAndAKey("1234-5678-90", "2523-7720-96"));
			Assert.Equal(0, KeyUtilities.ValidateSerialAndAKey("", "2523-7720-95"));
			Assert.Equal("", KeyUtilities.SKeyFromSSerial(""));
			Assert.Equal("4294-9672-95", KeyUtilities.SKeyFromSSerial("12-34"));
		}

		/// <summary>
		/// Keys need digit groups of four, four and two; a wrong group length, a letter or null is
		/// refused, and so is the value one above the largest one accepted.
		/// </summary>
		[Theory]
		[InlineData("1234-5678-90", 1)]
		[InlineData("4294-9672-95", 1)]
		[InlineData("4294-9672-96", 0)]
		[InlineData("1234-5678-9", 0)]
		[InlineData("1234-567A-90", 0)]
		[InlineData("12345-678-90", 0)]
		[InlineData(null, 0)]
		public void KeyFormatAndMaximum(string key, int valid) => Assert.Equal(valid, KeyUtilities.ValidateKey(key));

		/// <summary>
		/// The key read as the number 1234567890 must lie in min..max with both ends inclusive; the
		/// third row starts just above it.
		/// </summary>
		[Theory]
		[InlineData(1234567889, 1234567891, 1)]
		[InlineData(1234567890, 1234567890, 1)]
		[InlineData(1234567891, 1234567899, 0)]
		[InlineData(0, 1234567889, 0)]
		public void KeyWithinBatchRange(long min, long max, int valid) => Assert.Equal(valid, KeyUtilities.ValidateKeyMinMax("1234-5678-90", min, max));

		/// <summary>
		/// Scheme matching ignores case (HTTP); an unknown scheme such as news is a generic URL,
		/// and drive paths, relative paths and bare names all count as local.
		/// </summary>
		[Theory]
		[InlineData("", PathUtilities.GFL_UNKNOWN)]
		[InlineData("ftp://host/a", PathUtilities.GFL_FTP)]
		[InlineData("HTTP://host/a", PathUtilities.GFL_HTTP)]
		[InlineData("https://host/a", PathUtilities.GFL_HTTPS)]
		[InlineData("mailto:a@b.c", PathUtilities.GFL_EMAIL)]
		[InlineData("javascript:void(0)", PathUtilities.GFL_JAVASCRIPT)]
		[InlineData("tel:123", PathUtilities.GFL_PHONE)]
		[InlineData("news://host", PathUtilities.GFL_URL)]
		[InlineData(@"\\server\share\a", PathUtilities.GFL_UNC)]
		[InlineData(@"C:\site\a.png", PathUtilities.GFL_LOCAL)]
		[InlineData(@"..\a.png", PathUtilities.GFL_LOCAL)]
		[InlineData("a.png", PathUtilities.GFL_LOCAL)]
		public void FileLocationKind(string path, int kind) => Assert.Equal(kind, PathUtilities.GetFileLocation(path));

		/// <summary>
		/// A .\ prefix is joined to the base, with / when the base uses it, and a name starting
		/// with a dot such as .htaccess is joined too. A bare name stays as it is. ..\ is resolved
		/// against a drive path, but climbing above the drive root returns the input unchanged.
		/// </summary>
		[Theory]
		[InlineData("/site", @".\a.png", "/site/a.png")]
		[InlineData("", @".\a.png", "a.png")]
		[InlineData(@"C:\site\pages", @"..\img\a.png", @"C:\site\img\a.png")]
		[InlineData(@"C:\site", @"..\..\..\a.png", @"..\..\..\a.png")]
		[InlineData("/site", "http://host/a.png", "http://host/a.png")]
		[InlineData("/site", "/abs/a.png", "/abs/a.png")]
		[InlineData("/site", "NULL", "NULL")]
		[InlineData("/site", "a.png", "a.png")]
		[InlineData("/site", ".htaccess", "/site/.htaccess")]
		public void AbsolutePathFromRelative(string basePath, string relative, string absolute) =>
			Assert.Equal(absolute, PathUtilities.FileToAbsolutePath(basePath, relative));

		[Theory]
		[InlineData(@"C:\site", @"C:\site\a.png", @".\a.png")]
		[InlineData(@"C:\site", "http://host/a.png", "http://host/a.png")]
		[InlineData(@"C:\site", @"\\server\a.png", @"\\server\a.png")]
		[InlineData("", @"C:\site\a.png", @"C:\site\a.png")]
		[InlineData(@"C:\site", @"D:\other\a.png", @"D:\other\a.png")]
		public void RelativePathFromAbsolute(string basePath, string absolute, string relative)
		{
			// Both spellings must agree; a path under the base becomes .\ relative, while other
			// drives, UNC paths, URLs and an empty base come back unchanged.
			Assert.Equal(relative, PathUtilities.FileToRelativePath(basePath, absolute));
			Assert.Equal(relative, PathUtilities.FileToRelatifPath(basePath, absolute));
		}

		/// <summary>
		/// Accents are stripped, case is lowered and spaces become hyphens; dots in folder parts
		/// and ~ become underscores while the base and the extension dot are kept; ñ and &amp; are
		/// written as their hex codes f1 and 26.
		/// </summary>
		[Theory]
		[InlineData("", "Été à la Mer.JPG", "ete-a-la-mer.jpg")]
		[InlineData(@"C:\Web\", @"C:\Web\my.dir\~file.htm", @"C:\Web\my_dir\_file.htm")]
		[InlineData(null, "año&b", "a" + "f1" + "o26b")]
		public void NameForFtp(string basePath, string name, string valid) => Assert.Equal(valid, PathUtilities.ValidateNameForFTP(basePath, name));

		[Fact]
		public void FilesComparedByteForByte()
		{
			using var site = new Site();
			var a = site.Write("a", "same text");
			// 0 means identical bytes; a different byte, a different length or a missing file all
			// give 1.
			Assert.Equal(0, PathUtilities.CompareFilesBinary(a, site.Write("b", "same text")));
			Assert.Equal(1, PathUtilities.CompareFilesBinary(a, site.Write("c", "same tExt")));
			Assert.Equal(1, PathUtilities.CompareFilesBinary(a, site.Write("d", "longer text")));
			Assert.Equal(1, PathUtilities.CompareFilesBinary(a, Path.Combine(site.Root, "missing")));
		}

		[Theory]
		[InlineData("8.0.1.12", 0x0800010C)]
		[InlineData(" 8 ", 0x08000000)]
		[InlineData("8.x.3", 0x08000300)]
		[InlineData("300.1", 0x2C010000)]
		[InlineData("", 0)]
		[InlineData(null, 0)]
		public void VersionAsNumber(string version, uint number)
		{
			Assert.Equal(number, VersionUtilities.FormatVersionStringAsDWORD(version));
			Assert.Equal((double)number, VersionUtilities.VersionStringToDouble(version));
		}

		[Fact]
		public void ProcessingGuardCountsNestedStarts()
		{
			var helper = new ProcessingHelper();
			var outer = helper.Start();
			var inner = helper.Start();

			// A second Dispose of the same guard must not count twice, so processing stays on
			// until the outer guard ends.
			inner.Dispose();
			inner.Dispose();
			Assert.True(helper.IsProcessing);
			outer.Dispose();
			Assert.False(helper.IsProcessing);
		}

		[Fact]
		public async Task TaskQueueSerialisesEachIdWithinGlobalLimit()
		{
			// Interval 0 lets every count change raise CountsChanged; the even jobs share the id
			// page, while the odd ones get id1, id3, id5 and id7.
			using var manager = new KeyedTaskManager(maxGlobalParallelism: 2, countsChangedMinIntervalMs: 0);
			var running = new ConcurrentDictionary<string, int>();
			int total = 0, maxTotal = 0, maxSameId = 0, changes = 0;
			manager.CountsChanged += (s, e) => Interlocked.Increment(ref changes);
			Func<CancellationToken, Task> Work(string id) => async ct =>
			{
				var same = running.AddOrUpdate(id, 1, (k, n) => n + 1);
				var now = Interlocked.Increment(ref total);
				InterlockedMax(ref maxSameId, same);
				InterlockedMax(ref maxTotal, now);
				Assert.True(manager.Running <= 2);
				await Task.Delay(30);
				Interlocked.Decrement(ref total);
				running.AddOrUpdate(id, 0, (k, n) => n - 1);
			};

			// Eight 30 ms jobs: the four page jobs may never overlap each other, so maxSameId is
			// 1, and no more than two jobs may run at once, so maxTotal is 2.
			await Task.WhenAll(Enumerable.Range(0, 8).Select(i => manager.Enqueue(i % 2 == 0 ? "page" : "id" + i, Work(i % 2 == 0 ? "page" : "id" + i))));

			Assert.Equal(1, maxSameId);
			Assert.Equal(2, maxTotal);
			Assert.Equal(0, manager.Queued + manager.Running);
			// At least two count changes per job are expected.
			Assert.True(changes >= 16);
		}

		/// <summary>
		/// Raises target to value atomically: it re-reads and retries when another thread changed
		/// target between the read and the exchange, and stops once target is already at least
		/// value.
		/// </summary>
		private static void InterlockedMax(ref int target, int value)
		{
			int seen;
			while ((seen = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, seen) != seen)
			{
			}
		}

		[Fact]
		public async Task TaskQueueStopsCancelsAndRefusesWork()
		{
			var manager = new KeyedTaskManager();
			var started = new TaskCompletionSource<bool>();
			var cancelled = false;
			// Wraps an Enqueue call as an Action so Assert.Throws can check each refusal.
			Action Enqueue(string id, Func<CancellationToken, Task> w) => () => manager.Enqueue(id, w);
			var work = manager.Enqueue("page", async ct =>
			{
				started.SetResult(true);
				try { await Task.Delay(10000, ct); } catch (OperationCanceledException) { cancelled = true; throw; }
			});
			await started.Task;

			manager.StopAndCancel();
			// The awaited task completes without rethrowing the cancellation, while the job itself
			// saw its token cancelled.
			await work;

			Assert.True(cancelled);
			Assert.Throws<InvalidOperationException>(Enqueue("page", ct => Task.CompletedTask));
			Assert.Throws<ArgumentException>(Enqueue(" ", ct => Task.CompletedTask));
			Assert.Throws<ArgumentNullException>(Enqueue("page", null));
			manager.Dispose();
			// A second Dispose is allowed; only an Enqueue afterwards throws.
			manager.Dispose();
			Assert.Throws<ObjectDisposedException>(Enqueue("page", ct => Task.CompletedTask));
			Assert.Throws<ArgumentOutOfRangeException>(() => new KeyedTaskManager(maxGlobalParallelism: 0));
			Assert.Throws<ArgumentOutOfRangeException>(() => new KeyedTaskManager(countsChangedMinIntervalMs: -1));

			// two of the three still wait for the global gate when the manager stops
			using var gated = new KeyedTaskManager(maxGlobalParallelism: 1);
			// Stopping must still complete all three returned tasks, running and waiting alike,
			// and zero both counters.
			var tasks = new[] { "a", "b", "c" }.Select(id => gated.Enqueue(id, ct => Task.Delay(300, ct))).ToArray();
			await Task.Delay(100);
			gated.StopAndCancel();
			await Task.WhenAll(tasks);
			Assert.Equal((0, 0), (gated.Queued, gated.Running));

			// disposed while one runs on past its token and two wait for the global gate
			var disposed = new KeyedTaskManager(maxGlobalParallelism: 1);
			// Disposal must still let all three tasks complete and leave no queued or running
			// count.
			tasks = new[] { "a", "b", "c" }.Select(id => disposed.Enqueue(id, ct => Task.Delay(300))).ToArray();
			await Task.Delay(100);
			disposed.Dispose();
			await Task.WhenAll(tasks);
			Assert.Equal((0, 0), (disposed.Queued, disposed.Running));
		}

		[Fact]
		public void ClipboardHoldsTextAndCustomFormat()
		{
			BelroNex.Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, "hello"));
			Assert.True(BelroNex.Clipboard.ContainsText());
			Assert.Equal("hello", BelroNex.Clipboard.GetText());
			Assert.Equal("hello", BelroNex.Clipboard.GetDataObject().GetData(DataFormats.UnicodeText));
			Assert.True(BelroNex.Clipboard.GetPasteInfo());

			// Once a custom format id is set, data in that format counts as pasteable even though
			// it holds no text.
			BelroNex.Clipboard.CustomFormatID = "LMObjects";
			BelroNex.Clipboard.SetDataObject(new DataObject("LMObjects", "Text1"));
			Assert.False(BelroNex.Clipboard.ContainsText());
			Assert.True(BelroNex.Clipboard.GetPasteInfo());
		}

		[Fact]
		public void TagIsReadFromAnyTypeWithATag()
		{
			// A Tag of another type reads as null; a type with no Tag, such as string, throws
			// NotImplementedException.
			Assert.Equal("page", new Label { Tag = "page" }.GetTag<string>());
			Assert.Null(new Label { Tag = 3 }.GetTag<string>());
			Assert.Throws<NotImplementedException>(() => "no tag".GetTag<string>());
		}
	}
}
