/*
 * Builds a small web folder, then runs FindUnusedWebFiles over it to find files that no page or
 * stylesheet references and to delete empty folders. MountList has to run before CheckList. A
 * Cancel made before CheckList ends the search before any file is compared.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelroNex.Analysis;
using Xunit;

namespace BelroNex.Tests
{
	public class WebFilesTests
	{
		private static Site WebSite()
		{
			var site = new Site();
			// index.html refers only to the resized photo, which still keeps photo.jpg in use;
			// jq.js mentions unused.png, but jq.js is not among the scanned files, so that mention
			// does not count.
			site.Write("web/index.html", "<link href=\"style.css\"><img src=\"logo.png\"><img src=\"photo_lmresized_100.jpg\">");
			site.Write("web/style.css", "body { background: url(img/bg.gif); }");
			site.Write("web/img/bg.gif", "");
			site.Write("web/logo.png", "");
			site.Write("web/photo.jpg", "");
			site.Write("web/photo_lmresized_100.jpg", "");
			site.Write("web/app.js", "");
			site.Write("web/unused.png", "");
			site.Write("web/sitemap.xml", "");
			site.Write("web/jquery/jq.js", "unused.png");
			site.Write("web/wc-jquery/lib.js", "");
			site.Write("web/admin/admin.php", "");
			return site;
		}

		[Fact]
		public async Task UnreferencedWebFilesAreFound()
		{
			using var site = WebSite();
			var finder = new FindUnusedWebFiles(site.Web);
			var compared = new ConcurrentBag<string>();
			finder.FileCompareEvent += compared.Add;

			finder.MountList();
			// Three files are scanned for references: index.html, style.css and app.js;
			// sitemap.xml and the wc-jquery and admin files are neither scanned nor candidates.
			Assert.Equal(3, finder.GetCount());
			await finder.CheckList();

			Assert.Equal(new[] { "app.js", "jq.js", "unused.png" }, finder.m_cfilesToFind.Values.Select(f => f.Name).OrderBy(n => n));
			Assert.Equal(new[] { "app.js", "index.html", "style.css" }, compared.Select(Path.GetFileName).OrderBy(n => n));
		}

		[Fact]
		public async Task CancelledSearchKeepsEveryCandidate()
		{
			using var site = WebSite();
			var finder = new FindUnusedWebFiles(site.Web);
			var compared = 0;
			finder.FileCompareEvent += f => compared++;
			finder.MountList();

			finder.Cancel();
			await finder.CheckList();

			Assert.True(finder.IsCancelled);
			Assert.Equal(0, compared);
			// All eight candidates remain, since none was compared against.
			Assert.Equal(8, finder.m_cfilesToFind.Count);
		}

		[Fact]
		public void EmptyFoldersAreRemoved()
		{
			using var site = WebSite();
			Directory.CreateDirectory(Path.Combine(site.Web, "old"));
			Directory.CreateDirectory(Path.Combine(site.Web, "older", "inner"));
			var finder = new FindUnusedWebFiles(site.Web);

			finder.CleanEmptyFolders();

			// The count includes the nested inner folder as well as old and older; img holds
			// bg.gif and stays.
			Assert.Equal(3, finder.m_countautodeletefolders);
			Assert.False(Directory.Exists(Path.Combine(site.Web, "old")));
			Assert.False(Directory.Exists(Path.Combine(site.Web, "older")));
			Assert.True(Directory.Exists(Path.Combine(site.Web, "img")));
		}
	}
}
