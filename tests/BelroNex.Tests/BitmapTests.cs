/*
 * Exercises CBmp on small images written into a temporary Site folder: loading a TGA, export,
 * mosaic and best-fit drawing, locking, copying, transparency and mask colouring, plus the
 * CefSharp snapshot helper. Save writes a solid-colour 24-bit PNG and returns its path.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BelroNex.Context.Pages;
using BelroNex.Helpers;
using Xunit;

namespace BelroNex.Tests
{
	public class BitmapTests
	{
		private static string Save(Site site, string name, int w, int h, Color color)
		{
			var path = Path.Combine(site.Root, name);
			using var image = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			using (var g = Graphics.FromImage(image))
				g.Clear(color);
			image.Save(path, ImageFormat.Png);
			return path;
		}

		/// <summary>
		/// ToArgb values are compared because Color equality also compares the name, so Color.Red
		/// would not equal the same red read back by GetPixel.
		/// </summary>
		private static int Pixel(Bitmap bmp, int x, int y) => bmp.GetPixel(x, y).ToArgb();

		[Fact]
		public void TgaLoadsThroughFallback()
		{
			using var site = new Site();
			// run-length encoded 24-bit TGA, 2x1: one raw packet, blue then red
			var tga = new byte[18 + 7];
			tga[2] = 10;
			tga[12] = 2;
			tga[14] = 1;
			tga[16] = 24;
			new byte[] { 1, 255, 0, 0, 0, 0, 255 }.CopyTo(tga, 18);
			var path = Path.Combine(site.Root, "a.tga");
			File.WriteAllBytes(path, tga);

			using var bmp = new CBmp(path);

			Assert.True(bmp.Active());
			Assert.Equal(2, bmp.Width);
			using var copy = bmp.GetCopyBitmap();
			// Pixel 0 is expected blue and pixel 1 red, in the order the packet gives them.
			Assert.Equal(Color.FromArgb(255, 0, 0, 255), copy.GetPixel(0, 0));
			Assert.Equal(Color.FromArgb(255, 255, 0, 0), copy.GetPixel(1, 0));
		}

		[Fact]
		public void BitmapExportsResizesDrawsAndLocks()
		{
			using var site = new Site();
			using var bmp = new CBmp(Save(site, "red.png", 4, 2, Color.Red));
			// A 24-bit PNG still reports 24 bits per pixel once loaded.
			Assert.Equal(24, bmp.GetBPP());
			bmp.Export(Path.Combine(site.Root, "red.jpg"), ImageFormat.Jpeg);
			// The JPEG export is checked only by its FF D8 start-of-image marker.
			Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(site.Root, "red.jpg")).Take(2));

			// the 4x2 tile at offset (-2, -1) shows only its last 2x1 corner
			using var mosaic = new Bitmap(20, 20);
			using (var g = Graphics.FromImage(mosaic))
				Assert.True(bmp.DrawMosaic(g, -2, -1, 1, 1));
			// Trace: tile columns 2 and 3 of row 1 land at mosaic (0,0) and (1,0), so (1,0) is
			// red, while (2,0) and (1,1) lie outside the tile and stay transparent.
			Assert.Equal(Color.Red.ToArgb(), Pixel(mosaic, 1, 0));
			Assert.Equal(0, mosaic.GetPixel(2, 0).A);
			Assert.Equal(0, mosaic.GetPixel(1, 1).A);
			using (var g = Graphics.FromImage(mosaic))
				bmp.DrawMosaic(g, 0, 0, 20, 20);
			Assert.All(new[] { new Point(3, 3), new Point(13, 6), new Point(18, 18) }, p => Assert.Equal(Color.Red.ToArgb(), Pixel(mosaic, p.X, p.Y)));

			bmp.BitmapResize(8, 4);
			var rect = new Rectangle();
			// Best fit of the now 8x4 bitmap in 16x16: a scale of 2 gives 16x8, centred vertically
			// at y = (16 - 8) / 2 = 4.
			bmp.GetBmpBestFitRect(16, 16, ref rect);
			Assert.Equal(new Rectangle(0, 4, 16, 8), rect);
			using var canvas = new Bitmap(16, 16);
			using (var g = Graphics.FromImage(canvas))
				bmp.DrawBestFit(g, 0, 0, 16, 16);
			// Row 2 lies above the fitted image and stays transparent, while (8,8) is inside it.
			Assert.Equal(0, canvas.GetPixel(8, 2).A);
			Assert.Equal(Color.Red.ToArgb(), Pixel(canvas, 8, 8));

			// Locking twice is expected to return the same scan pointer, and the test unlocks once
			// for each Lock.
			var scan0 = bmp.Lock(PixelFormat.Format32bppArgb);
			Assert.Equal(scan0, bmp.Lock(PixelFormat.Format32bppArgb));
			// A stride of 32 is 8 pixels of 4 bytes each in 32bpp ARGB, and offset 2 * 32 + 4 * 4
			// is pixel (4,2).
			Assert.Equal(32, bmp.Stride);
			Assert.Equal(Color.Red.ToArgb(), Marshal.ReadInt32(scan0, 2 * 32 + 4 * 4));
			bmp.Unlock();
			bmp.Unlock();

			var exported = Path.Combine(site.Root, "out.png");
			bmp.Export(exported, ImageFormat.Png);
			using var reloaded = new Bitmap(exported);
			Assert.Equal(new Size(8, 4), reloaded.Size);
			// An empty CBmp has nothing to draw, so DrawMosaic is expected to return false even
			// with a null Graphics.
			Assert.False(new CBmp().DrawMosaic(null, 0, 0, 1, 1));
		}

		[Fact]
		public void BitmapFromAnotherKeepsItsPixels()
		{
			using var source = new Bitmap(3, 3, PixelFormat.Format24bppRgb);
			source.SetPixel(1, 1, Color.Lime);
			using var bmp = new CBmp();

			bmp.FromBitmap(source);
			// The source is changed after FromBitmap to show that CBmp kept its own pixels.
			source.SetPixel(1, 1, Color.Blue);

			using (var copy = bmp.GetCopyBitmap())
				Assert.Equal(Color.Lime.ToArgb(), Pixel(copy, 1, 1));
			// With lime made transparent, (1,1) gets alpha 0 while the black pixels of the new
			// bitmap stay opaque.
			bmp.SetTransparentColorEnable(Color.Lime);
			using var transparent = bmp.GetCopyBitmap();
			Assert.Equal(0, transparent.GetPixel(1, 1).A);
			Assert.Equal(255, transparent.GetPixel(0, 0).A);
			// A path that does not exist leaves the bitmap inactive.
			Assert.False(new CBmp(Path.Combine(Path.GetTempPath(), "missing.png")).Active());
		}

		/// <summary>
		/// Each mask paints red at transparence 1. filename is either an image path or a Value:
		/// string, as the second ApplyMaskColor call below uses.
		/// </summary>
		private static CMask Mask(string filename) => new CMask { filename = filename, maskcolor = { r = 255, g = 0, b = 0, transparence = 1 } };

		[Fact]
		public void MaskColouringBlendsGreySourceWithColouredMasks()
		{
			using var site = new Site();
			var grey = Save(site, "grey.png", 2, 2, Color.FromArgb(127, 127, 127));
			var white = Save(site, "mask.png", 2, 2, Color.White);
			using var bmp = new CBmp();

			// A mid-grey source under a white mask is expected to come out pure red, the mask's
			// colour.
			bmp.ApplyMaskColor(0, 0, new[] { Mask(white) }, grey);
			using (var red = bmp.GetCopyBitmap())
				Assert.Equal(Color.Red.ToArgb(), Pixel(red, 1, 1));

			// With no image files the size comes from the first two arguments, 3x3, and the
			// Value:0 source gives black.
			bmp.ApplyMaskColor(3, 3, new[] { Mask("Value:255"), Mask("Value:0") }, "Value:0");
			using var black = bmp.GetCopyBitmap();
			Assert.Equal(new Size(3, 3), black.Size);
			Assert.Equal(Color.Black.ToArgb(), Pixel(black, 2, 2));
		}

		[Fact]
		public void MaskOfAnotherSizeIsLeftOut()
		{
			using var site = new Site();
			var grey = Save(site, "grey.png", 2, 2, Color.FromArgb(127, 127, 127));
			var big = Save(site, "big.png", 3, 3, Color.White);
			using var bmp = new CBmp();

			// The 3x3 mask doesn't match the 2x2 source, so it is left out and the result stays
			// 2x2 with nothing painted.
			bmp.ApplyMaskColor(0, 0, new[] { Mask(big) }, grey);

			using var result = bmp.GetCopyBitmap();
			Assert.Equal(new Size(2, 2), result.Size);
			Assert.Equal(0, result.GetPixel(0, 0).A);
		}

		[Fact]
		public void JpgndSourceTakesItsAlphaFromTheMask()
		{
			using var site = new Site();
			var photo = Save(site, "photo.jpgnd.png", 2, 2, Color.Blue);
			var mask = Save(site, "alpha.png", 2, 2, Color.FromArgb(128, 0, 0));
			using var bmp = new CBmp();

			// A source named .jpgnd takes its alpha from the mask: the mask pixel (128,0,0) gives
			// alpha 128 over the blue photo.
			bmp.ApplyMaskColor(0, 0, new[] { Mask(mask) }, photo);

			using var result = bmp.GetCopyBitmap();
			Assert.Equal(Color.FromArgb(128, 0, 0, 255).ToArgb(), Pixel(result, 1, 1));
		}

		[Fact]
		public async Task SnapshotNeedsChromiumAndALoadedPage()
		{
			using var site = new Site();
			var output = Path.Combine(site.Root, "shot.png");
			var page = new System.Uri(site.Write("page.html", "<html></html>")).AbsoluteUri;

			// Before Cef.Initialize the helper is expected to return false. After it, a page file
			// that doesn't exist also fails and writes nothing, and only the existing page yields
			// a 320x200 PNG.
			Assert.False(await ProcessingHelper.CefSharpSnapshotHelper.CaptureSnapshotAsync(page, output, 320, 200, true));
			CefSharp.Cef.Initialize();
			Assert.False(await ProcessingHelper.CefSharpSnapshotHelper.CaptureSnapshotAsync(page + ".missing", output, 320, 200, true));
			Assert.False(File.Exists(output));
			Assert.True(await ProcessingHelper.CefSharpSnapshotHelper.CaptureSnapshotAsync(page, output, 320, 200, true));

			using var shot = new Bitmap(output);
			Assert.Equal(new Size(320, 200), shot.Size);
		}
	}
}
