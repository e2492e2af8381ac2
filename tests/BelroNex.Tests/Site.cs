using System;
using System.Collections.Generic;
using System.IO;
using BelroNex;
using BelroNex.Context;
using BelroNex.Forms;
using LMHypAppWRP11;
using LMHypKernelWrp11;

namespace BelroNex.Tests
{
	/// <summary>
	/// A site made in a temp folder (page, project file, web folder), removed after;
	/// files placed beside the running executable are removed too.
	/// </summary>
	sealed class Site : IDisposable
	{
		private readonly List<string> _installed = new List<string>();

		/// <summary>
		/// A fresh Guid per instance keeps parallel tests out of each other's folders.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "belronex-" + Guid.NewGuid().ToString("N"));
		public string Web => Path.Combine(Root, "web") + Path.DirectorySeparatorChar;
		public readonly List<Exception> Errors = new List<Exception>();
		public readonly Window Form = new Window();

		/// <summary>
		/// Starts the library as an app does: product identity, licence, error handler, settings, app context.
		/// Gives the exceptions shown from then on (no message box waits for a click).
		/// </summary>
		public static List<Exception> StartApp(bool mobile = false)
		{
			var shown = new List<Exception>();
			CoreCtx.Initialize(mobile, typeof(CoreCtx).Assembly);
			CoreCtx.SetLicense(new CLMLicence());
			// Exceptions land in the returned list rather than waiting on a dialog.
			CoreCtx.SetOnException(shown.Add);
			// AppCtx is set up once per process; later calls reuse the first task manager.
			if (AppCtx.TaskManager == null)
				AppCtx.Initialize("en-US", ConfigFile.Read());
			return shown;
		}

		/// <summary>Waits for the app's task queue to run dry</summary>
		public static void WaitForTasks() =>
			Xunit.Assert.True(System.Threading.SpinWait.SpinUntil(() => AppCtx.TaskManager.Queued + AppCtx.TaskManager.Running == 0, 10000));

		public Site()
		{
			// Creating the web folder creates Root as well.
			Directory.CreateDirectory(Web);
		}

		public string Write(string relative, string text)
		{
			var path = Path.Combine(Root, relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>Places a file beside the executable, as the app's installer does</summary>
		public void Install(string name, string text = null)
		{
			var path = Path.Combine(CoreCtx.AppFolder, name);
			// A file already present is neither overwritten nor recorded, so Dispose never deletes
			// it.
			if (File.Exists(path))
				return;
			if (text == null)
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), path);
			else
				File.WriteAllText(path, text);
			_installed.Add(path);
		}

		/// <summary>Opens a page of the site in a new document, as the app does</summary>
		public DocumentContext Open(string page = "index.pag", string project = "site.LWC")
		{
			var document = new CLMDocument();
			object parent = null;
			document.Initialise(ref parent, "Software", "Test", CoreCtx.ExecutablePath, "App", "Com", "Wrp", 0, -1, CoreCtx.VersionTag, 0);
			document.GetKernel(out object obj);
			var kernel = (CLMKernel)obj;
			kernel.ScnPath = Path.Combine(Root, page);
			kernel.WebPath = Web;
			return new DocumentContext(Form, document, new CLMProject(Path.Combine(Root, project)), Errors.Add);
		}

		public void Dispose()
		{
			_installed.ForEach(File.Delete);
			Directory.Delete(Root, true);
		}

		public sealed class Window : IFormDocument
		{
			public int Focused;
			public bool? ResetEnabled;
			/// <summary>
			/// Counts calls and reports success.
			/// </summary>
			public bool Focus() => ++Focused > 0;
			public void SetContextMenuResetEnabled(bool resetEnabled) => ResetEnabled = resetEnabled;
		}
	}
}
