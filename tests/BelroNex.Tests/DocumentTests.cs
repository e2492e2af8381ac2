using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using BelroNex.Context;
using LMHypKernelWrp11;
using Xunit;

namespace BelroNex.Tests
{
	public class DocumentTests
	{
		[Fact]
		public void TextToolbarBoldTogglesSelectedObjectAndRefreshesToolbar()
		{
			using var site = new Site();
			using var doc = site.Open();
			var refreshed = 0;
			doc.MustRefreshTextToolBar += (s, e) => refreshed++;
			doc.Kernel.Inner.Select("Text1");
			doc.OnSelectionChanged(doc.GetListNameSelect());

			doc.Text.TextBold_PressedChanged(null, EventArgs.Empty);

			doc.FirstSelectedObject.GetTextToolbarState(1, out var bold);
			Assert.Equal("1", bold);
			Assert.Equal(1, refreshed);
			Assert.Empty(site.Errors);
		}

		private static DocumentContext OpenWithBanner(Site site, int everyPage = 1)
		{
			site.Install(CoreCtx.IsMobile ? "mccore.js" : "wccore.js");
			site.Write("site.LWC", $"startPage=index.html\nCookieBannerPage=.\\banner.pag\nCookieIconPosition=left\nCookieIconTooltip=Cookies\nShowCookieBannerOnEveryPage={everyPage}\n");
			site.Write("banner.pag", "PAGE {\nTT:Banner\n}");
			site.Write("web/banner.html", "<div id=\"box\" data-theme=\"dark\">\n<script src=\"x.js\"></script>\n<p id='text'>We use cookies</p>\n</div>");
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
			Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, pres.Take(3));
			var text = Encoding.UTF8.GetString(pres, 3, pres.Length - 3);
			Assert.StartsWith("//Copyright DALSATIX", text);
			Assert.Contains("var pub_home = \"./home.html\";", text);
			Assert.Contains("var CookieAcceptation", text);
			Assert.Empty(site.Errors);
		}
	}
}
