using System.Drawing;
using System.IO;
using BelroNex.Context.Pages;
using Xunit;

namespace BelroNex.Tests
{
	public class BitmapTests
	{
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
			Assert.Equal(Color.FromArgb(255, 0, 0, 255), copy.GetPixel(0, 0));
			Assert.Equal(Color.FromArgb(255, 255, 0, 0), copy.GetPixel(1, 0));
		}
	}
}
