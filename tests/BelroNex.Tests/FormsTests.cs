/*
 * Drives the error-log dialog and a BaseForm subclass on the UI thread after starting the app
 * context, then checks what they report, paint and do. Logs gives two errors keyed by process
 * name. ShowToolForm opens a site document and makes it the current document context for one test
 * body; its finally block clears it again so later tests don't see it. ToolForm paints its flat
 * button into a bitmap so its colours can be checked pixel by pixel.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelroNex.Context;
using BelroNex.Forms;
using Xunit;
using ErrorInfo = BelroNex.Forms.FormProcessLog.ErrorInfo;

namespace BelroNex.Tests
{
	public class FormsTests
	{
		/// <summary>
		/// Built fresh on each call, since each dialog is handed its own dictionary; the second
		/// entry has empty error and console output.
		/// </summary>
		private static ConcurrentDictionary<string, ErrorInfo> Logs() => new ConcurrentDictionary<string, ErrorInfo>
		{
			["publish"] = new ErrorInfo("disk full", "err", "out"),
			["upload"] = new ErrorInfo("timeout", "", ""),
		};

		/// <summary>
		/// Searches child controls recursively and throws unless exactly one control has the name.
		/// </summary>
		private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

		[Fact]
		public void ProcessLogSendsTheJoinedReportOnOk()
		{
			Site.StartApp();
			string report = null;
			using var form = new FormProcessLog(Logs(), r => report = r);
			form.Show();

			// A ConcurrentDictionary has no fixed order, so the messages are sorted before
			// comparing; sub-item 1 holds the message.
			Assert.Equal(new[] { "disk full", "timeout" }, Find<ListView>(form, "ListView1").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).OrderBy(t => t));
			Find<Button>(form, "ButOK").PerformClick();

			// The report holds one line per entry, as key, arrow, message; the lines are sorted
			// for the same ordering reason.
			Assert.Equal(new[] { "publish => disk full", "upload => timeout" }, report.Split(new[] { Environment.NewLine }, StringSplitOptions.None).OrderBy(l => l));
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void ProcessLogOfMobileCreatorWithoutReportOnlyCloses()
		{
			Site.StartApp(mobile: true);
			using var site = new Site();
			site.Install("mobile.ico");
			var sent = false;
			using var form = new FormProcessLog(Logs(), r => sent = true);
			form.Show();
			// With the report box cleared, OK must close the dialog without calling the callback;
			// the icon check expects the 16-pixel one from the installed mobile.ico.
			Find<CheckBox>(form, "cboxReportBug").Checked = false;

			Find<Button>(form, "ButOK").PerformClick();

			Assert.False(sent);
			Assert.True(form.IsDisposed);
			Assert.Equal(16, form.Icon.Width);
		}

		private sealed class ToolForm : BaseForm
		{
			public readonly TextBox Edit = new TextBox { MaxLength = 3 };
			public readonly TextBox Next = new TextBox { Text = "next" };
			public readonly PropertyGrid Grid = new PropertyGrid();
			public readonly Button Button = new Button { Size = new Size(22, 22), ImageList = new ImageList(), ImageIndex = 0 };

			public ToolForm()
			{
				var image = new Bitmap(16, 16);
				using (var g = Graphics.FromImage(image))
					g.Clear(Color.Red);
				Button.ImageList.Images.Add(image);
				// Edit, Button and Grid sit in a nested panel while Next is never added, so the
				// font test expects the nested controls to get the edit size and Next not to.
				Controls.Add(new Panel { Controls = { Edit, Button, Grid } });
				Initalize();
			}

			public void Tab() => NextTab(Edit, Next);

			public Color PaintedAt(int x, int y)
			{
				using var bmp = new Bitmap(22, 22);
				// Renders the 22x22 button off-screen; red is the image fill, so the checks read
				// (2,2) as image and (19,19) as button background.
				Button.DrawToBitmap(bmp, new Rectangle(0, 0, 22, 22));
				return bmp.GetPixel(x, y);
			}
		}

		/// <summary>Shows a tool form in an open document, the current one</summary>
		private static void ShowToolForm(Action<ToolForm> test)
		{
			Site.StartApp();
			using var site = new Site();
			using var doc = site.Open();
			AppCtx.SetDocCtx(doc);
			try
			{
				using var form = new ToolForm();
				form.Show();
				test(form);
			}
			finally
			{
				AppCtx.SetDocCtx(null);
			}
		}

		[Fact]
		public void FlatButtonPaintsImageHoverDisabledAndFocus()
		{
			ShowToolForm(form =>
			{
				Assert.Equal(Color.Red.ToArgb(), form.PaintedAt(2, 2).ToArgb());
				Assert.Equal(SystemColors.Control.ToArgb(), form.PaintedAt(19, 19).ToArgb());
				Assert.NotEqual(SystemColors.ControlDark.ToArgb(), form.PaintedAt(1, 1).ToArgb());

				// OnMouseEnter is protected, so reflection raises the hover state; hover is
				// expected to darken the background by 15 on each channel.
				typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Button, new object[] { EventArgs.Empty });
				var c = SystemColors.Control;
				Assert.Equal(Color.FromArgb(c.R - 15, c.G - 15, c.B - 15).ToArgb(), form.PaintedAt(19, 19).ToArgb());

				form.Button.Focus();
				Assert.True(form.Button.Focused);
				// Focus is expected to draw a ControlDark outline at (1,1), which the unfocused
				// check above ruled out.
				Assert.Equal(SystemColors.ControlDark.ToArgb(), form.PaintedAt(1, 1).ToArgb());

				form.Button.Enabled = false;
				// Once disabled, the red image pixel is expected to turn flat grey (151,151,151).
				Assert.Equal(Color.FromArgb(151, 151, 151).ToArgb(), form.PaintedAt(2, 2).ToArgb());
			});
		}

		[Fact]
		public void BaseFormTakesEditFontFromKernel()
		{
			ShowToolForm(form =>
			{
				// The size is asked for Verdana to match a Microsoft Sans Serif 8.25 edit; the
				// checks only bound it and require the Verdana box to be no taller.
				var size = BaseForm.GetEditFontSize("Microsoft Sans Serif", "Verdana", 8.25f);
				using var reference = new TextBox { Font = new Font("Microsoft Sans Serif", 8.25f) };
				using var edit = new TextBox { Font = new Font("Verdana", size) };

				Assert.InRange(size, 1f, 20.1f);
				Assert.True(edit.Height <= reference.Height);
				Assert.Equal(size, form.Edit.Font.Size);
				Assert.Equal(size, form.Grid.Font.Size);
				Assert.NotEqual(size, form.Next.Font.Size);
			});
		}

		[Fact]
		public void BaseFormTabsInvokesAndOffersLanguages()
		{
			ShowToolForm(form =>
			{
				form.Edit.Text = "ab";
				form.Tab();
				// Two characters leave Edit short of its MaxLength of 3, so Tab does not move on;
				// at three, Next gets its whole four-character text selected.
				Assert.Equal(0, form.Next.SelectionLength);
				form.Edit.Text = "abc";
				form.Tab();
				Assert.Equal(4, form.Next.SelectionLength);

				var threads = new ConcurrentBag<int>();
				form.InvokeOrNot(() => threads.Add(Thread.CurrentThread.ManagedThreadId));
				var worker = Task.Run(() => form.InvokeOrNot(() => threads.Add(Thread.CurrentThread.ManagedThreadId)));
				// Pumping messages lets the worker's marshalled call run on this thread; a plain
				// wait would block the very thread the worker needs, and the loop would never end.
				while (!worker.IsCompleted)
					Application.DoEvents();
				// Both calls, the direct one and the one from the pool, must have run on the UI
				// thread.
				Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, threads.Distinct());
				Assert.Equal(2, threads.Count);

				Assert.Null(form.FormLanguage);
				Assert.False(form.EnableLocalization);
				Assert.False(new BaseControl().EnableLocalization);
				var languages = new MyCultureInfoConverter().GetStandardValues(null).Cast<CultureInfo>().Select(c => c.Name);
				// The empty name is the invariant culture, listed together with four languages.
				Assert.Equal(new[] { "", "de", "es", "fr", "nl" }, languages.OrderBy(n => n));
			});
		}

		[Fact]
		public void ErrorInfoComparesPrintsAndDeconstructs()
		{
			var info = new ErrorInfo("disk full", "err", "out");
			var (message, error, console) = info;

			Assert.Equal(("disk full", "err", "out"), (message, error, console));
			Assert.True(info == new ErrorInfo("disk full", "err", "out"));
			Assert.True(info != new ErrorInfo("disk full", "err", ""));
			Assert.Equal(new ErrorInfo("disk full", "err", "out").GetHashCode(), info.GetHashCode());
			Assert.False(info.Equals("disk full"));
			Assert.Equal("ErrorInfo { ErrorMessage = disk full, ErrorOutput = err, ConsoleOutput = out }", info.ToString());
		}
	}
}
