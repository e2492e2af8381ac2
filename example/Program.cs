// Example: plays the WebCreator app over a site folder, as it does at start and on save:
// starts the library, opens the page, saves page and project, then lists the pages and the unused web files.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelroNex;
using BelroNex.Analysis;
using BelroNex.Context;
using BelroNex.Context.Pages;
using BelroNex.Forms;
using LMHypAppWRP11;
using LMHypKernelWrp11;

namespace Example
{
	/// <summary>The smallest document window</summary>
	class ConsoleDocument : IFormDocument
	{
		public bool Focus() => true;
		public void SetContextMenuResetEnabled(bool resetEnabled) => Console.WriteLine("reset " + (resetEnabled ? "enabled" : "disabled"));
	}

	static class Program
	{
		static int Main(string[] args)
		{
			// A folder is taken only when exactly one argument is given; any other count leads to
			// the usage message.
			var folder = args.Length == 1 ? new DirectoryInfo(args[0]) : null;
			var pageFiles = folder != null && folder.Exists ? folder.GetFiles("*.pag") : new FileInfo[0];
			// The project is found from the first page file; with no folder, a missing folder or
			// no .pag file, it stays null and the program exits with code 2.
			var project = pageFiles.Length == 0 ? null : DocumentContext.GetProjectFromPage(pageFiles[0].FullName);
			if (project == null)
			{
				Console.Error.WriteLine("usage: mono Example.exe <site folder>");
				Console.Error.WriteLine("  the folder holds a page file (.pag), its project file (.LWC) and its web folder (web/)");
				return 2;
			}
			// The trailing separator lets file names be appended directly, as the output list
			// below does.
			var webPath = Path.Combine(folder.FullName, "web") + Path.DirectorySeparatorChar;
			var projectFile = new CLMProject(project);
			// For a start page of "index.htm" this gives "index.pag"; a null start page gives
			// ".pag", and if no file has the resulting name the first page file is used.
			var startPage = Path.GetFileNameWithoutExtension(projectFile.startPage ?? "") + ".pag";
			var page = pageFiles.FirstOrDefault(f => f.Name == startPage) ?? pageFiles[0];

			// The core is set up before the config is read and the app context is started.
			CoreCtx.Initialize(false, typeof(CoreCtx).Assembly);
			CoreCtx.SetLicense(new CLMLicence());
			CoreCtx.SetOnException(ex => Console.Error.WriteLine("error: " + ex.Message));
			var config = ConfigFile.Read();
			AppCtx.Initialize(config.Lang, config);
			Console.WriteLine($"{CoreCtx.ProductName} {CoreCtx.ProductVersion} ({config.Lang}), licence valid: {CoreCtx.LicenseIsValid}");

			var document = new CLMDocument();
			object parent = null;
			document.Initialise(ref parent, CoreCtx.ResManApp.GetString("RES_APPREGBASEKEY"), CoreCtx.ResManString.GetString("RES_ENVIRONMENT"),
				CoreCtx.ExecutablePath, CoreCtx.ResManApp.GetString("RES_APPNAME"), CoreCtx.ResManApp.GetString("RES_COMNAME"),
				CoreCtx.ResManApp.GetString("RES_WRPNAME"), 0, -1, CoreCtx.VersionTag, 0);
			document.GetKernel(out object obj);
			var kernel = (CLMKernel)obj;
			// Both paths must be set before the DocumentContext is built, because its constructor
			// copies ScnPath and WebPath from the kernel.
			kernel.ScnPath = page.FullName;
			kernel.WebPath = webPath;
			using (var doc = new DocumentContext(new ConsoleDocument(), document, projectFile, CoreCtx.ShowException))
			{
				AppCtx.SetDocCtx(doc);
				doc.SavePageAndProject();
				kernel.GetCurrentHTMLName(out var html);
				// FileInfo.Length throws if any of these files was not written.
				foreach (var file in new[] { project, html, webPath + "lmcookiesbanner.js", webPath + "lmpres" + kernel.versionTag + ".js" })
					Console.WriteLine($"wrote {file} ({new FileInfo(file).Length} bytes)");
				// The document context is cleared before the using block disposes it.
				AppCtx.SetDocCtx(null);
			}

			var pages = new ClassPages();
			pages.LoadPagesList(folder.FullName);
			// Waits with no timeout until the task manager has nothing queued or running.
			SpinWait.SpinUntil(() => AppCtx.TaskManager.Queued + AppCtx.TaskManager.Running == 0);
			// Pages from every folder are flattened and sorted by physical name; an empty
			// thumbnail is left out.
			foreach (var pageInfo in pages.m_folders_files.SelectMany(f => f.m_pages).OrderBy(p => p.m_physiquename))
				Console.WriteLine($"page {pageInfo.m_physiquename}: \"{pageInfo.m_logicalname}\"" + (pageInfo.m_thumbnail == "" ? "" : ", thumbnail " + pageInfo.m_thumbnail));

			var unused = new FindUnusedWebFiles(webPath);
			unused.MountList();
			// Blocks until the check finishes; the entries still left in m_cfilesToFind are then
			// printed as unused.
			unused.CheckList().Wait();
			foreach (var file in unused.m_cfilesToFind.Values.OrderBy(f => f.Filename))
				Console.WriteLine("unused " + file.Filename);

			AppCtx.ShutDown();
			return 0;
		}
	}
}
