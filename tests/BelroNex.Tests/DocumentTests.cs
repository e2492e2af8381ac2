/*
 * Drives DocumentContext on pages opened through Site: selection, kernel calls, the text toolbar
 * handlers, saving the page and project with the cookie banner and core script, finding the
 * project file, launching browsers, and the current document kept by AppCtx. Objects come into
 * being by selecting them with Kernel.Inner.Select. The context learns of a selection only when
 * OnSelectionChanged gets GetListNameSelect, so the helpers do both, in that order. Errors are
 * shown into site.Errors or into the list StartApp returns, so tests can assert on failures that
 * don't throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BelroNex.Context;
using LMHypKernelWrp11;
using Xunit;

namespace BelroNex.Tests
{
	public class DocumentTests
	{
		/// <summary>Opens the page with Text1 selected, counting the text toolbar's refreshes</summary>
		private static DocumentContext OpenWithText(Site site, Action refreshed)
		{
			var doc = site.Open();
			// The handler is subscribed before the selection, and the tests expect exactly one
			// refresh per handler call, so selecting alone must not count as a refresh.
			doc.MustRefreshTextToolBar += (s, e) => refreshed();
			doc.Kernel.Inner.Select("Text1");
			// This makes Text1 the FirstSelectedObject that the toolbar handlers act on.
			doc.OnSelectionChanged(doc.GetListNameSelect());
			return doc;
		}

		[Fact]
		public void TextToolbarBoldTogglesSelectedObjectAndRefreshesToolbar()
		{
			using var site = new Site();
			var refreshed = 0;
			using var doc = OpenWithText(site, () => refreshed++);

			// Bold is format 1. Toggling from the default "0" sets "1" through
			// RaiseTextToolbarEvent, whose kernel event reaches OnMustRefreshToolBar, which the
			// constructor subscribed.
			doc.Text.TextBold_PressedChanged(null, EventArgs.Empty);

			doc.FirstSelectedObject.GetTextToolbarState(1, out var bold);
			Assert.Equal("1", bold);
			Assert.Equal(1, refreshed);
			Assert.Empty(site.Errors);
		}

		[Fact]
		public void OpenedDocumentHoldsPageAndWindow()
		{
			Site.StartApp();
			using var site = new Site();
			var doc = site.Open();

			// Both paths come from the kernel: ScnPath is the opened index.pag and WebPath the
			// site's web folder.
			Assert.Equal(Path.Combine(site.Root, "index.pag"), doc.ScnPath);
			Assert.Equal(site.Web, doc.WebPath);
			Assert.Equal(CoreCtx.AssemblyVersion, doc.Version);
			Assert.Equal(CoreCtx.AppFolder, doc.AppFolder.FullName);
			Assert.Same(CoreCtx.License, doc.License);
			doc.Focus();
			doc.SetContextMenuResetEnabled(true);
			// Focus and SetContextMenuResetEnabled are forwarded to the window passed to the
			// constructor, here site.Form, which records them.
			Assert.Equal(1, site.Form.Focused);
			Assert.True(site.Form.ResetEnabled);

			// A second Dispose must not throw, even though Kernel.Inner is null after the first;
			// _disposedValue guards the unhooking in Dispose(bool).
			doc.Dispose();
			doc.Dispose();
			Assert.Null(doc.Kernel.Inner);
		}

		[Fact]
		public void SelectionGivesNamesAndFirstObject()
		{
			using var site = new Site();
			using var doc = site.Open();
			var raised = new List<string[]>();
			// The names array is collected to check that SelectionChanged fires once per
			// OnSelectionChanged call, and with null after UnSelectAll.
			doc.SelectionChanged += (s, e) => raised.Add(e.Names);
			doc.Kernel.Inner.Select("Img1", "Text1");

			doc.OnSelectionChanged(doc.GetListNameSelect());

			// Names keep the selection order, so Img1, the first name, is the first selected
			// object.
			Assert.Equal(new[] { "Img1", "Text1" }, doc.SelectedNames);
			Assert.Equal("Img1", doc.FirstSelectedObject.Name);
			Assert.Same(doc.FirstSelectedObject, doc.GetSelectedObject());
			Assert.Same(doc.FirstSelectedObject, doc.GetObjectFromName("Img1"));
			// An unknown name gives null, because the kernel leaves obj null when the name isn't
			// in its dictionary.
			Assert.Null(doc.GetObjectFromName("Unknown"));

			doc.Kernel.Inner.UnSelectAll();
			// UnSelectAll sets the kernel's selection to null, so GetListNameSelect hands on null
			// and FirstSelectedObject clears.
			doc.OnSelectionChanged(doc.GetListNameSelect());
			Assert.Null(doc.FirstSelectedObject);
			Assert.Equal(new[] { new[] { "Img1", "Text1" }, null }, raised);
		}

		[Fact]
		public void KernelOperationsReachTheKernel()
		{
			using var site = new Site();
			using var doc = site.Open();
			var kernel = doc.Kernel;
			// Selecting Img1 is what creates it in the kernel, so it must come before
			// GetObjectFromName.
			kernel.Inner.Select("Img1");
			var img = kernel.GetObjectFromName("Img1");

			// Undo marks are recorded in call order, and PushUndoModifyObject records the object's
			// name, giving begin, modify Img1, end.
			kernel.UndoPropertyMarkBegin(true);
			kernel.PushUndoModifyObject(img, true);
			kernel.UndoPropertyMarkEnd(true);
			// The bool states become ints: true is expected as -1 and false as 0.
			kernel.SetEditVisibleStateToObject("Img1", true);
			kernel.SetLockStateToObject("Img1", false);

			Assert.Equal(new[] { "begin", "modify Img1", "end" }, kernel.Inner.UndoSteps);
			Assert.Equal(-1, img.EditVisibleState);
			Assert.Equal(0, img.LockState);
			// The page object is the CLMPage that the kernel creates under the name PAGE.
			Assert.IsType<LMHypPageWRP11.CLMPage>(kernel.GetPageObject());
			// DestroyTempKernel disposes the temporary kernel, which clears its objects, so Box is
			// no longer found.
			var temp = (CLMKernel)kernel.Inner.GetTempKernel(Path.Combine(site.Root, "other.pag"));
			temp.Select("Box");
			kernel.DestroyTempKernel(temp);
			temp.GetObjectFromName("Box", out var box);
			Assert.Null(box);
		}

		/// <summary>
		/// Each row names a handler, the format it changes and the value it leaves. Format 9 is
		/// alignment (left 0, center 1, right 2, justify 3) and format 10 is indent (left 0, right
		/// 1). Where the value is "0", the same as the default, only the refresh count of one shows
		/// that the handler ran.
		/// </summary>
		[Theory]
		[InlineData("TextItalic_PressedChanged", 2, "1")]
		[InlineData("TextUnderline_PressedChanged", 3, "1")]
		[InlineData("TextBullet_Click", 7, "1")]
		[InlineData("TextNumbered_Click", 8, "1")]
		[InlineData("TextStripEncoding_Click", 19, "0")]
		[InlineData("TextAlignLeft_PressedChanged", 9, "0")]
		[InlineData("TextAlignCenter_PressedChanged", 9, "1")]
		[InlineData("TextAlignRight_PressedChanged", 9, "2")]
		[InlineData("TextAlignJustify_PressedChanged", 9, "3")]
		[InlineData("TextIndentLeft_Click", 10, "0")]
		[InlineData("TextIndentRight_Click", 10, "1")]
		public void TextToolbarHandlerSetsItsFormat(string handler, int format, string value)
		{
			using var site = new Site();
			var refreshed = 0;
			using var doc = OpenWithText(site, () => refreshed++);

			// The handlers are public TextContext methods taking a sender and EventArgs, so null
			// and EventArgs.Empty fill both.
			typeof(TextContext).GetMethod(handler).Invoke(doc.Text, new object[] { null, EventArgs.Empty });

			doc.FirstSelectedObject.GetTextToolbarState(format, out var state);
			Assert.Equal(value, state);
			Assert.Equal(1, refreshed);
		}

		[Fact]
		public void TextToolbarSkipsWhileUpdatingAndWithoutSelection()
		{
			using var site = new Site();
			var refreshed = 0;
			using var doc = OpenWithText(site, () => refreshed++);

			// While UpdateToolbar.Start is in effect, up to the end of the using, the handlers are
			// expected to do nothing.
			using (doc.UpdateToolbar.Start())
			{
				doc.Text.TextBold_PressedChanged(null, EventArgs.Empty);
				doc.Text.TextAlignRight_PressedChanged(null, EventArgs.Empty);
			}
			// OnSelectionChanged(null) clears the selection, and handlers with no selected object
			// are expected to do nothing as well.
			doc.OnSelectionChanged(null);
			doc.Text.TextAlignCenter_PressedChanged(null, EventArgs.Empty);
			doc.Text.TextIndentRight_Click(null, EventArgs.Empty);
			doc.Text.TextStripEncoding_Click(null, EventArgs.Empty);

			Assert.Equal(0, refreshed);
			// The static EventTextToolbar guard is expected not to be left set after the skipped
			// calls.
			Assert.False(TextContext.EventTextToolbar.IsProcessing);
		}

		private static DocumentContext OpenWithBanner(Site site, int everyPage = 1)
		{
			// The core script installed depends on the product started. In the project file,
			// CookieBannerPage=.\banner.pag is resolved by the kernel against the open page's
			// folder.
			site.Install(CoreCtx.IsMobile ? "mccore.js" : "wccore.js");
			site.Write("site.LWC", $"startPage=index.html\nCookieBannerPage=.\\banner.pag\nCookieIconPosition=left\nCookieIconTooltip=Cookies\nShowCookieBannerOnEveryPage={everyPage}\n");
			site.Write("banner.pag", "PAGE {\nTT:Banner\n}");
			site.Write("web/banner.html", "<div id=\"box\" data-theme=\"dark\">\n<script src=\"x.js\"></script>\n<p id='text'>We use cookies</p>\n</div>");
			// The first script line and getElementById('text') let the tests see which lines are
			// dropped and which ids are prefixed.
			site.Write("web/banner.js", "var skipped = 1;\ntry {\nLMObjects[objindex++] = new LMObject(\"box\", 1);\ndocument.getElementById('text');\n} catch (e) {}");
			site.Write("web/banner.css", "background-color: #123456;\n#box_Container { color: red; }\n#box .inner-box { margin: 0; }");
			return site.Open();
		}

		[Fact]
		public void SaveWritesProjectCookieBannerAndCoreJs()
		{
			Site.StartApp();
			using var site = new Site();
			using var doc = OpenWithBanner(site);
			doc.Project.startPage = "home.html";

			// Publishes index.html and writes site.LWC, lmcookiesbanner.js and the
			// lmpres<VersionTag>.js core.
			doc.SavePageAndProject();

			Assert.True(File.Exists(site.Web + "index.html"));
			Assert.Contains("startPage=home.html", File.ReadAllLines(Path.Combine(site.Root, "site.LWC")));
			var banner = File.ReadAllLines(site.Web + "lmcookiesbanner.js");
			Assert.Equal("(function ($) {", banner[0]);
			var options = JObject.Parse(banner[2].TrimEnd(';', ')'));
			Assert.Equal("left", (string)options["icon"]["position"]);
			Assert.Equal("CookieAcceptation.isAccepted('ALL');", banner[4]);
			Assert.Equal("})(jQuery);", banner[5]);
			var pres = File.ReadAllBytes(site.Web + "lmpres" + CoreCtx.VersionTag + ".js");
			// The core script starts with the UTF-8 byte order mark EF BB BF, so the text is
			// decoded from byte 3.
			Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, pres.Take(3));
			var text = Encoding.UTF8.GetString(pres, 3, pres.Length - 3);
			Assert.StartsWith("//Copyright DALSATIX", text);
			// pub_home comes from the startPage set just before saving.
			Assert.Contains("var pub_home = \"./home.html\";", text);
			Assert.Contains("var CookieAcceptation", text);
			Assert.Empty(site.Errors);
		}

		[Fact]
		public void CookieBannerPrefixesIdsAndUnlicensedCoreWarns()
		{
			Site.StartApp();
			using var site = new Site();
			using var doc = OpenWithBanner(site, everyPage: 0);

			doc.SaveProject();

			var banner = File.ReadAllLines(site.Web + "lmcookiesbanner.js");
			var options = JObject.Parse(banner[2].TrimEnd(';', ')'));
			var nl = Environment.NewLine;
			// Trace: each id and the data-theme value get the LmCookiesBanner_ prefix, the script
			// tag line is removed, and each kept line ends with a newline.
			Assert.Equal("<div id=\"LmCookiesBanner_box\" data-theme=\"LmCookiesBanner_dark\">" + nl + "<p id='LmCookiesBanner_text'>We use cookies</p>" + nl + "</div>" + nl, (string)options["bannerPage"]["html"]);
			// For WebCreator the first script line is dropped and the quoted id in new LMObject is
			// prefixed, while getElementById('text') keeps its id; the mobile test expects the
			// opposite on both counts.
			Assert.Equal("try {" + nl + "LMObjects[objindex++] = new LMObject(\"LmCookiesBanner_box\", 1);" + nl + "document.getElementById('text');" + nl + "} catch (e) {}" + nl, (string)options["bannerPage"]["js"]);
			// The background-color line moves out into backColor, and every occurrence of box is
			// prefixed, even inside inner-box.
			Assert.Equal("#LmCookiesBanner_box_Container { color: red; }" + nl + "#LmCookiesBanner_box .inner-LmCookiesBanner_box { margin: 0; }" + nl, (string)options["bannerPage"]["css"]);
			Assert.Equal("#123456", (string)options["backColor"]);
			Assert.False((bool)options["isMobile"]);
			Assert.StartsWith("if (!CookieAcceptation.setCookieOptions) CookieAcceptation.setCookieBannerPage('<div id=\"LmCookiesBanner_box\"", banner[3]);
			Assert.EndsWith("','#123456',false);", banner[3]);
			Assert.Equal(new[] { "})(jQuery);" }, banner.Skip(4));
			// Without a valid licence, the core script is expected to hold the RES_TIMEOUT alert.
			Assert.Contains("alert(RES_TIMEOUT);}", File.ReadAllText(site.Web + "lmpres" + CoreCtx.VersionTag + ".js"));
		}

		[Fact]
		public void MobileCreatorBannerAndCoreBundle()
		{
			Site.StartApp(mobile: true);
			using var site = new Site();
			using var doc = OpenWithBanner(site);

			doc.SaveProject();

			var options = JObject.Parse(File.ReadAllLines(site.Web + "lmcookiesbanner.js")[2].TrimEnd(';', ')'));
			Assert.True((bool)options["isMobile"]);
			Assert.Contains("document.getElementById('LmCookiesBanner_text');", (string)options["bannerPage"]["js"]);
			Assert.StartsWith("var skipped = 1;", (string)options["bannerPage"]["js"]);
			var pres = File.ReadAllText(site.Web + "lmpres" + CoreCtx.VersionTag + ".js");
			// The MobileCreator bundle is expected, and it has no SetBaseColor.
			Assert.Contains("MobileCreator core bundle", pres);
			Assert.DoesNotContain("SetBaseColor", pres);
		}

		[Fact]
		public void SaveErrorGoesToShowExceptionAfterProjectIsSaved()
		{
			var shown = Site.StartApp();
			using var site = new Site();
			using var doc = site.Open();
			doc.Project.startPage = "home.html";

			// With no banner files the banner step fails after site.LWC is written.
			// lmcookiesbanner.js is left empty, and the FileNotFoundException reaches the handler
			// wrapped in an InvalidOperationException.
			doc.SaveProject();

			Assert.Contains("startPage=home.html", File.ReadAllLines(Path.Combine(site.Root, "site.LWC")));
			Assert.Empty(File.ReadAllText(site.Web + "lmcookiesbanner.js"));
			Assert.IsType<FileNotFoundException>(Assert.IsType<InvalidOperationException>(shown.Single()).InnerException);
		}

		[Fact]
		public void ProjectOfAPageIsTheNearestProjectFileUpwards()
		{
			using var site = new Site();
			site.Write("site.LWC", "");
			var xsc = site.Write("a/old.XSC", "");
			var lmc = site.Write("a/b/mobile.LMC", "");
			var page = site.Write("a/b/page.pag", "");

			Site.StartApp();
			// The search walks up from the page's folder to the nearest project file of the
			// started product's kind, .XSC or .LWC for WebCreator and .LMC for MobileCreator.
			// Trace: a/b holds only mobile.LMC, so WebCreator goes on up to a/old.XSC, while
			// MobileCreator finds nothing above c/ and gets null.
			Assert.Equal(xsc, DocumentContext.GetProjectFromPage(page));
			Assert.Equal(Path.Combine(site.Root, "site.LWC"), DocumentContext.GetProjectFromPage(site.Write("c/page.pag", "")));
			Site.StartApp(mobile: true);
			Assert.Equal(lmc, DocumentContext.GetProjectFromPage(page));
			Assert.Null(DocumentContext.GetProjectFromPage(site.Write("c/page.pag", "")));
		}

		private static string[] RunBrowser(Site site, string name, Action<DocumentContext, string> view)
		{
			// The fake browser writes its arguments one per line to a .tmp file, then renames it
			// to .args, so the file appears only when complete; the test waits up to 10 s for it.
			var browser = site.Write(name + "/" + name, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
			Process.Start("chmod", "+x " + browser).WaitForExit();
			using var doc = site.Open();
			view(doc, browser);
			Assert.True(SpinWait.SpinUntil(() => File.Exists(browser + ".args"), 10000));
			return File.ReadAllLines(browser + ".args");
		}

		[Fact]
		public void ViewInBrowserSavesThenOpensThePage()
		{
			Site.StartApp();
			using var site = new Site();

			var args = RunBrowser(site, "chrome", (doc, browser) => doc.ViewInBrowser(browser));

			// ViewInBrowser publishes the page first, then passes index.html and
			// --enable-file-cookies to this browser.
			Assert.Equal(new[] { site.Web + "index.html", "--enable-file-cookies" }, args);
			Assert.True(File.Exists(site.Web + "index.html"));
		}

		[Fact]
		public void OtherBrowsersGetThePageAndEdgeGoesThroughCmd()
		{
			var shown = Site.StartApp();
			using var site = new Site();
			var page = site.Write("web/other.html", "");

			// A firefox path gets only the page. An msedge path goes through cmd, which can't
			// start here, so a Win32Exception reaches the error handler.
			Assert.Equal(new[] { page }, RunBrowser(site, "firefox", (doc, browser) => doc.ViewPageInBrowser(browser, page)));
			using var doc = site.Open();
			doc.ViewPageInBrowser("/opt/microsoftedge/msedge", page);
			Assert.IsType<Win32Exception>(shown.Single());
		}

		[Fact]
		public void MobileViewerUrlIsInPublicationMode()
		{
			using var site = new Site();
			using var doc = site.Open();

			// The document is left in mode 2 (publication). The URL opens LMMobilePreview.html
			// with the page's file URL escaped into link.
			var url = doc.GetMobileViewerURL();

			Assert.Equal("file:///" + site.Web + "LMMobilePreview.html?link=" + Uri.EscapeDataString("file:///" + site.Web + "index.html"), url);
			Assert.Equal(2, doc.Document.Mode);
		}

		[Fact]
		public async Task CurrentDocumentReachesCallers()
		{
			using var site = new Site();
			using var doc = site.Open();
			var changed = new List<DocumentContext>();
			Action<DocumentContext> handler = changed.Add;
			AppCtx.DocCtxChanged += handler;
			try
			{
				// Setting the same document twice raises DocCtxChanged once, and null raises it
				// again, giving doc then null.
				AppCtx.SetDocCtx(doc);
				AppCtx.SetDocCtx(doc);
				Assert.Same(doc.Kernel, AppCtx.KernCtx);
				Assert.Same(doc.Kernel.Inner, AppCtx.Kernel);
				var called = new List<DocumentContext>();
				// Call and CallAfter, sync or async after the delay, get the current document.
				// Once it is null they are expected to skip the action, which leaves three
				// entries.
				AppCtx.Call(called.Add);
				await AppCtx.CallAfter(10, called.Add);
				await AppCtx.CallAfter(10, async d => { await Task.Yield(); called.Add(d); });

				AppCtx.SetDocCtx(null);
				AppCtx.Call(called.Add);
				await AppCtx.CallAfter(0, called.Add);
				Assert.Equal(new[] { doc, doc, doc }, called);
				Assert.Equal(new[] { doc, null }, changed);
			}
			finally
			{
				// DocCtxChanged is static, so the handler is removed in finally to keep it from
				// outliving the test.
				AppCtx.DocCtxChanged -= handler;
			}
		}
	}
}
