/*
 * Writes page files into a temporary site, lists them with ClassPages and waits for its queued
 * background work before checking folders, logical names and thumbnails. The second test loads the
 * same folder twice to check which pages a reload rereads, keeps or drops.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using BelroNex.Context.Pages;
using Xunit;

namespace BelroNex.Tests
{
	public class PagesTests
	{
		[Fact]
		public void PagesListFindsLogicalNamesAndThumbnails()
		{
			Site.StartApp();
			using var site = new Site();
			site.Write("pages/home.pag", "HEADER\nPAGE {\nTT:Welcome\n}");
			site.Write("pages/sub/contact.pag", "PAGE {\nNULL\n}");
			site.Write("pages/empty/readme.txt", "");
			// A 500x250 blue image saved as ~tn_home.png is the thumbnail for home.pag. Fitted
			// into 250x250 it becomes 250x125, centred, so (125,30) lies in the transparent band
			// above it, (125,125) is blue and (0,0) is expected black.
			using (var image = new Bitmap(500, 250))
			{
				using (var g = Graphics.FromImage(image))
					g.Clear(Color.Blue);
				image.Save(Path.Combine(site.Root, "pages", "~tn_home.png"), ImageFormat.Png);
			}
			var pages = new ClassPages();

			pages.LoadPagesList(Path.Combine(site.Root, "pages"));
			Site.WaitForTasks();

			// The folder that holds only a .txt file is not listed; the TT line gives the logical
			// name, and a page without one gets an empty name.
			Assert.Equal(new[] { "pages", "sub" }, pages.m_folders_files.Select(f => f.m_name));
			var home = pages.m_folders_files[0].m_pages.Single();
			Assert.Equal("Welcome", home.m_logicalname);
			Assert.Equal("", pages.m_folders_files[1].m_pages.Single().m_logicalname);
			using var thumbnail = home.CreateThumbnail();
			Assert.Equal(new Size(250, 250), new Size(thumbnail.Width, thumbnail.Height));
			using var copy = thumbnail.GetCopyBitmap();
			Assert.Equal(Color.Black.ToArgb(), copy.GetPixel(0, 0).ToArgb());
			Assert.Equal(0, copy.GetPixel(125, 30).A);
			Assert.Equal(Color.Blue.ToArgb(), copy.GetPixel(125, 125).ToArgb());
		}

		[Fact]
		public void ReloadSkipsUnchangedPagesAndDropsVanishedOnes()
		{
			Site.StartApp();
			using var site = new Site();
			var home = site.Write("pages/home.pag", "PAGE {\nTT:Welcome\n}");
			var about = site.Write("pages/about.pag", "PAGE {\nTT:About\n}");
			site.Write("pages/sub/contact.pag", "PAGE {\nTT:Contact\n}");
			var pages = new ClassPages();
			pages.LoadPagesList(Path.Combine(site.Root, "pages"));
			Site.WaitForTasks();

			var written = File.GetLastWriteTime(home);
			File.WriteAllText(home, "PAGE {\nTT:Changed\n}");
			// home's content changes but its time is put back, so the expected Welcome shows that
			// unchanged files are not reread; about gets a newer time and is reread.
			File.SetLastWriteTime(home, written);
			File.WriteAllText(about, "PAGE {\nTT:About us\n}");
			File.SetLastWriteTime(about, written.AddMinutes(1));
			Directory.Delete(Path.Combine(site.Root, "pages", "sub"), true);
			site.Write("pages/new.pag", "PAGE {\nTT:New\n}");
			pages.LoadPagesList(Path.Combine(site.Root, "pages"));
			Site.WaitForTasks();

			var folder = pages.m_folders_files.Single();
			Assert.Equal(new[] { "About us", "New", "Welcome" }, folder.m_pages.Select(p => p.m_logicalname).OrderBy(n => n));
		}
	}
}
