using System;
using System.Collections.Generic;
using System.IO;
using BelroNex.Forms;
using BelroNex.Helpers;
using Newtonsoft.Json;
using Size = System.Drawing.Size;

namespace BelroNex.Context
{
	/// <summary>
	/// Object containing all usefull shared references for a Document
	/// </summary>
	public partial class DocumentContext : IDisposable
	{
		//JsonConvert config
		private static JsonSerializerSettings jsonSettings = new JsonSerializerSettings 
		{ 
			ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() 
		};

		/// <summary>
		/// This is the shape serialized into the setCookieOptions call in lmcookiesbanner.js.
		/// </summary>
		private class CookiesOptions
		{
			public BannerPageOptions BannerPage { get; set; } = new BannerPageOptions();
			public IconOptions Icon { get; set; } = new IconOptions();
			public string BackColor { get; set; }
			public bool IsMobile { get; set; }
		}

		private class BannerPageOptions
		{
			public string Html { get; set; } = "";
			public string Js { get; set; } = "";
			public string Css { get; set; } = "";
		}

		private class IconOptions
		{
			public string Position { get; set; }
			public string Tooltip { get; set; }
		}

		private static readonly object _saveLock = new object();
		private static bool InstanceExist = false;


		// Methods
		/// <summary>
		/// Method used to change visible state of context menu reset button
		/// </summary>
		public void SetContextMenuResetEnabled(bool resetEnabled)
		{
			_formDocument?.SetContextMenuResetEnabled(resetEnabled);
		}

		//Private


		private bool _disposedValue;

		/// <summary>
		/// Reference to Form client
		/// </summary>
		private readonly IFormDocument _formDocument;
		/// <summary>
		/// Handler used to show an error
		/// </summary>
		private readonly Action<Exception> _showError;
		/// <summary>
		/// Reference to KernelContext
		/// </summary>
		public KernelContext Kernel { get; private set; }
		/// <summary>
		/// Reference to TextContext
		/// </summary>
		public TextContext Text { get; private set; }
		/// <summary>
		/// Reference to current SCN path
		/// </summary>
		public string ScnPath { get; }
		/// <summary>
		/// Reference to current WEB path
		/// </summary>
		public string WebPath { get; }
		/// <summary>
		/// Reference to current Project
		/// </summary>
		public LMHypAppWRP11.CLMProject Project { get; private set; }
		/// <summary>
		/// Reference to application Version 
		/// </summary>
		public Version Version { get; }
		/// <summary>
		/// Reference to application directory information
		/// </summary>
		public DirectoryInfo AppFolder { get; }
		/// <summary>
		/// Infos about License
		/// </summary>
		public LMHypAppWRP11.CLMLicence License { get; }
		/// <summary>
		/// Reference to current Document
		/// </summary>
		public LMHypAppWRP11.CLMDocument Document { get; private set; }
		/// <summary>
		/// ProcessingHelper instance used to prevent toolbar button event while updating
		/// </summary>
		public ProcessingHelper UpdateToolbar { get; }
		/// <summary>
		/// Reference to names of current selected objects
		/// </summary>
		public string[] SelectedNames { get; private set; }
		/// <summary>
		/// Reference to first selected CLMObject 
		/// </summary>
		public LMHypKernelWrp11.CLMObject FirstSelectedObject { get; private set; }

		/// <summary>
		/// Reference to client form
		/// </summary>
		public IFormDocument Form => _formDocument;


		public void Focus()
		{
			_formDocument?.Focus();
		}
		private void OnMustRefreshToolBar(string id)
		{
			// Exceptions from subscribers go to _showError instead of reaching the caller.
			try
			{
				MustRefreshTextToolBar?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				_showError(ex);
			}
		}

		/// <summary>
		/// Called when selected objects in the scene change
		/// This method raise an event SelectionChanged 
		/// </summary>
		/// <param name="names">List of selected object name or empty list when selection is null</param>
		public void OnSelectionChanged(string[] names)
		{
			try
			{
				SelectedNames = names;
				// Null and empty selections both leave FirstSelectedObject null. SelectedNames and
				// the event argument hold the array exactly as given, which may be null.
				FirstSelectedObject = names is null || names.Length == 0 ? null : Kernel.GetObjectFromName(names[0]);
				SelectionChanged?.Invoke(this, new NamesEventArgs(names));
			}
			catch (Exception ex)
			{
				_showError(ex);
			}
		}

		/// <summary>
		/// Save the page and the project then if an error occurs open the error window
		/// </summary>
		public void SavePageAndProject()
		{
			// _saveLock is static, so saves are serialized across every DocumentContext. The lock
			// is released between the page save and the project save.
			lock (_saveLock)
			{
				Kernel.Inner.SaveClick();
			}
			SaveProject();
		}
		/// <summary>
		/// Save the project then if an error occurs open the error window
		/// </summary>
		public void SaveProject()
		{
			lock (_saveLock)
			{
				try
				{
					Project.Save();
					// The banner and core JS are rebuilt after every project save. If
					// BuildCookiesBanner throws, BuildCoreJS is skipped for this save.
					BuildCookiesBanner();
					JSBundleManager.BuildCoreJS(this);
				}
				catch (Exception ex)
				{
					CoreCtx.ShowException(ex); //show error but continue because project is saved
				}
			}
		}

		public void SavePage()
		{
			SavePage(Kernel.Inner);
		}
		public static void SavePage(LMHypKernelWrp11.CLMKernel kernel)
		{
			lock (_saveLock)
			{
				kernel.SaveClick();
			}
		}

		//static helpers
		/// <summary>
		/// Get a valid lmc or xsc file path for a page
		/// </summary>
		public static string GetProjectFromPage(string pagePath)
		{
			string project = pagePath;
			var found = false;
			//test page path is inside a project folder
			//search from page folder and up in directories
			var fi = new FileInfo(project);
			// The search walks from the page's folder up to the drive root and stops at the first
			// folder holding a match. On desktop an LWC file is taken before an XSC file in the
			// same folder. Returns null when no folder matches.
			for (var dir = fi.Directory; dir != null; dir = dir.Parent)
			{
				//search project file to open
				FileInfo[] tmp;
				if (CoreCtx.IsMobile)
				{
					//get all lmc file
					tmp = dir.GetFiles("*.LMC");
					if (tmp.Length == 0)
						continue;

					//found a lmc project
					project = tmp[0].FullName;
					found = true;
					break;
				}
				else
				{
					//get all lwc file
					tmp = dir.GetFiles("*.LWC");
					if (tmp.Length != 0)
					{
						//found a lwc project
						project = tmp[0].FullName;
						found = true;
						break;
					}

					//get all xsc file
					tmp = dir.GetFiles("*.XSC");
					if (tmp.Length != 0)
					{
						//found a xsc project
						project = tmp[0].FullName;
						found = true;
						break;
					}
				}
			}

			//file must be in a project
			if (!found)
				return null; 

			return project;
		}

		/// <summary>
		/// Get list of name of all selected object return null if nothing selected
		/// </summary>
		public string[] GetListNameSelect()
		{
			return Kernel.GetListNameSelect();
		}

		/// <summary>
		/// Get a CLMObject from a name in the current kernel
		/// </summary>
		/// <param name="name"></param>
		/// <returns>return null if the name is not in the current kernel</returns>
		public LMHypKernelWrp11.CLMObject GetObjectFromName(string name)
		{
			return Kernel.GetObjectFromName(name);
		}

		/// <summary>
		/// Get the object corresponding to the selected one. Handle differences between Core version
		/// </summary>
		/// <returns></returns>
		public LMHypKernelWrp11.CLMObject GetSelectedObject()
		{
			return Kernel.GetSelectedObject();
		}

		//Private Methods

		void BuildCookiesBanner()
		{
			var lines = new List<string>();

			// With no banner page set, or with its file missing, lines stays empty.
			if (!String.IsNullOrWhiteSpace(Project.CookieBannerPage))
			{
				var path = Kernel.Inner.FileToAbsolutePath(Project.CookieBannerPage);
				if (File.Exists(path))
				{
					LMHypKernelWrp11.CLMKernel kernel = (LMHypKernelWrp11.CLMKernel)Kernel.Inner.GetTempKernel(path);
					var exportName = "";
					kernel.GetExportName(path, out exportName);
					kernel.GetCurrentHTMLName(out exportName);
					exportName = Path.Combine(Kernel.Inner.WebPath, exportName);

					lines.Add("(function ($) {");

					if (File.Exists(exportName))
					{
						var linesHtml = File.ReadAllLines(exportName);
						if (linesHtml.Length != 0)
						{
							//buikd cookies options
							var options = new CookiesOptions();
							lines.Add("if (CookieAcceptation.setCookieOptions) CookieAcceptation.setCookieOptions(");

							//compile html, js and css
							BuildHtml(linesHtml, options);
							if (exportName.EndsWith(".html"))
							{
								//not for mobile (scn directly)
								BuildJs(Kernel.Inner, exportName, ref linesHtml, options);
								// When the .js or .css file exists, BuildJs and BuildCss replace
								// linesHtml with that file's lines. BuildBefore80023 reads only
								// options, so this does not change its output.
								BuildCss(exportName, ref linesHtml, options);
							}

							//set common properties
							options.IsMobile = CoreCtx.IsMobile;
							options.Icon.Position = Project.CookieIconPosition;
							options.Icon.Tooltip = Project.CookieIconTooltip;

							//add json string				
							lines.Add(JsonConvert.SerializeObject(options, jsonSettings) + ");");

							//old css version
							lines.Add(BuildBefore80023(linesHtml, options));
						}
					}

					// If we want the cookie banner on every page we automatically accept all cookies
					if (Project.ShowCookieBannerOnEveryPage != 0)
					{
						lines.Add("CookieAcceptation.isAccepted('ALL');");
					}

					lines.Add("})(jQuery);");
				}
			}

			//save file
			File.WriteAllLines(Path.Combine(Kernel.Inner.WebPath, "lmcookiesbanner.js"), lines);
		}

		static string BuildBefore80023(string[] lines, CookiesOptions options)
		{
			return "if (!CookieAcceptation.setCookieOptions) CookieAcceptation.setCookieBannerPage('" +
								options.BannerPage.Html.Replace("'", "\\'").Replace(Environment.NewLine, "\\n") + "','" +
								options.BannerPage.Js.Replace("'", "\\'").Replace(Environment.NewLine, "\\n") + "','" +
								options.BannerPage.Css.Replace("'", "\\'").Replace(Environment.NewLine, "\\n") + "','" +
								options.BackColor + "'," +
								options.IsMobile.ToString().ToLower() + ");";
		}

		static void BuildHtml(string[] lines, CookiesOptions options)
		{
			foreach (var line in lines)
			{
				//Don't add external script
				if (!line.StartsWith("<script") || !line.EndsWith("</script>"))
				{
					//Add banner id prefix to all id
					options.BannerPage.Html += line
						.Replace(" id='", " id='LmCookiesBanner_")
						.Replace(" id=\"", " id=\"LmCookiesBanner_")
						.Replace(" data-theme=\"", " data-theme=\"LmCookiesBanner_")
						.Replace(" data-theme='", " data-theme='LmCookiesBanner_") + Environment.NewLine;
				}
			}
		}

		void BuildJs(LMHypKernelWrp11.CLMKernel kernel, string fileName, ref string[] lines, CookiesOptions options)
		{
			var jsPath = fileName.Replace(".html", ".js");
			if (File.Exists(jsPath))
			{
				//read js file
				lines = File.ReadAllLines(jsPath);
				if (CoreCtx.IsMobile)
				{
					//For mobile we just use getElementById
					foreach (var line in lines)
					{
						options.BannerPage.Js += line
							.Replace("document.getElementById('", "document.getElementById('LmCookiesBanner_")
							.Replace("\"#", "\"#LmCookiesBanner_")
							.Replace("'#", "'#LmCookiesBanner_")
							.Replace("id=\"", "id=\"LmCookiesBanner_")
							.Replace("id='", "id='LmCookiesBanner_") + Environment.NewLine;
					}
				}
				else
				{
					var after = false;
					foreach (var line in lines)
					{
						//skip line to 'try {'
						var currentLine = line; //we can't modify line in a foreach
						if (!after)
						{
							// Every line before the exact line `try {` is dropped, that line
							// included. If no line matches exactly, no JS is kept at all.
							if (currentLine != "try {")
								continue;
							after = true;
						}

						if (currentLine.StartsWith("LMObjects[objindex++]"))
						{
							//add banner id prefix after LMObjects([objindex++],"
							var indexId = currentLine.IndexOf("(\"", 26) + 2;
							currentLine = currentLine.Insert(indexId, "LmCookiesBanner_");
						}

						//Add current line to js
						options.BannerPage.Js += currentLine + Environment.NewLine;
					}
				}
			}
		}

		static void BuildCss(string fileName, ref string[] lines, CookiesOptions options)
		{
			var cssPath = fileName.Replace(".html", ".css");

			var backColor = "";
			if (File.Exists(cssPath))
			{
				//read css file
				lines = File.ReadAllLines(cssPath);
				var idFound = false;
				var currentId = "";
				foreach (var line in lines)
				{
					var currentLine = line; //val can' be modified in a foreach
					// Check if the line begin with an ID (the rule for the banner container start with an ID and the child rules use this ID)
					if (currentLine.StartsWith("#"))
					{
						// Example: `#Btn1_Container {` splits to `#Btn1_Container`, drops the `#`
						// to give `Btn1_Container`, then loses `_Container` to give `Btn1`. The
						// replace below then turns the selector into
						// `#LmCookiesBanner_Btn1_Container`.
						currentId = currentLine.Split(new char[] { ' ', '{', ':' }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(1);
						if (currentId.EndsWith("_Container"))
						{
							currentId = currentId.Substring(0, currentId.Length - "_Container".Length);
						}
						currentLine = currentLine
							.Replace("#" + currentId, "#LmCookiesBanner_" + currentId)
							.Replace("-" + currentId, "-LmCookiesBanner_" + currentId);
						idFound = true;
					}
					// Check if the line continue the last ID (for a nested for example)
					else if (idFound)
					{
						currentLine = currentLine
							.Replace("#" + currentId, "#LmCookiesBanner_" + currentId)
							.Replace("-" + currentId, "-LmCookiesBanner_" + currentId);
					}
					else
					{
						// get back-color
						if (!currentLine.StartsWith("background-color:"))
							continue;

						// for old css version
						backColor = currentLine.Replace("background-color:", "").Replace(";", "").Trim();
						continue;
					}

					//Add current line to css
					options.BannerPage.Css += currentLine + Environment.NewLine;
				}
			}

			//save back color
			options.BackColor = backColor;
		}

		/// <summary>
		/// Get the URL of the local version of mobile viewer
		/// </summary>
		/// <returns></returns>
		public string GetMobileViewerURL()
		{
			// Returns an empty string rather than null when there is no kernel, no scene path or
			// no HTML name.
			if (Kernel?.Inner == null)
				return string.Empty;
			if (string.IsNullOrEmpty(Kernel.Inner.ScnPath))
				return string.Empty;

			Document.SetMode(2);    //publication mode

			Kernel.Inner.GetCurrentHTMLName(out var path);
            if (string.IsNullOrEmpty(path))
	            return string.Empty;

            var htmlFile = new FileInfo(path);
            var viewerPath = Path.Combine(htmlFile.Directory.FullName, "LMMobilePreview.html");

			var viewerUrl = "file:///" + viewerPath.Replace("\\", "/");

			//add link parameter
			path = "file:///" + path.Replace("\\", "/");
			return viewerUrl + "?link=" + Uri.EscapeDataString(path);
		}
		/// <summary>
		/// Use current published HTML page and open it to a browser
		/// </summary>
		/// <param name="browserPath">Global browser path</param>
		public void ViewInBrowser(string browserPath)
		{
			if (Kernel?.Inner == null)
				return;

			Kernel.Inner.GetCurrentHTMLName(out var path);
			if (string.IsNullOrEmpty(path))
				return;

			ViewPageInBrowser(browserPath, path);
		}

		/// <summary>
		/// View a specific page to a browser
		/// </summary>
		/// <param name="browserPath">Global browser path</param>
		/// <param name="htmlPath">Path of the HTML page, it must be published or exists</param>
		public void ViewPageInBrowser(string browserPath, string htmlPath)
		{
			if (Kernel?.Inner == null)
				return;

			if (string.IsNullOrEmpty(browserPath) || string.IsNullOrEmpty(htmlPath))
				return;

			//We save if file don't exists
			if (!File.Exists(htmlPath))
			{
				Kernel.Inner.SaveClick();
			}

			//cofigure browser
			string pars;
			bool createNoWindow = false;
			// The browser is recognised by a substring of its lowercased path.
			var browserLower = browserPath.ToLowerInvariant();

			//configure browser process with custpom arguments
			if (browserLower.Contains("chrome"))
			{
				//Chrome need this argument to open file:// URL
				pars = "\"" + htmlPath + "\"" + " --enable-file-cookies";
			}
			else if (browserLower.Contains("microsoftedge"))
			{
				//MS edge needs this stupid configuration
				pars = "/c start \"\" \"microsoft-edge:" + htmlPath + "\"";
				// cmd's start treats its first quoted argument as the window title, which is why
				// an empty `""` comes before the protocol URL.
				browserPath = "cmd.exe";

				//No window created when no cmd.exe is open
				createNoWindow = true;
			}
			else
			{
				//other browsers just open the file
				pars = "\"" + htmlPath + "\"";
			}

			//Configure browser process
			var startInfo = new System.Diagnostics.ProcessStartInfo()
			{
				FileName = browserPath,
				Arguments = pars,
				UseShellExecute = false,
				CreateNoWindow = createNoWindow,
				WindowStyle = createNoWindow ? System.Diagnostics.ProcessWindowStyle.Hidden
											 : System.Diagnostics.ProcessWindowStyle.Normal,
			};

			//start process
			try
			{
				System.Diagnostics.Process.Start(startInfo);
			}
			catch (Exception ex)
			{
				CoreCtx.ShowException(ex);
			}
		}

		/// <summary>
		/// Raised on MustRefreshText message
		/// </summary>
		public event EventHandler MustRefreshTextToolBar;
		/// <summary>
		/// Raised on SelectionChanged message
		/// </summary>
		public event NamesEventHandler SelectionChanged;

		public class NamesEventArgs : EventArgs
		{
			/// <summary>
			/// List of name selected in the scene
			/// </summary>
			public string[] Names { get; set; }

			/// <summary>
			/// Create a new event with name list
			/// </summary>
			/// <param name="names">List of selected names</param>
			public NamesEventArgs(string[] names)
			{
				Names = names;
			}
		}
		public delegate void NamesEventHandler(object sender, NamesEventArgs e);


		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
