// Stand-in for the DevIL.NET image library wrapper (not served here): LoadBitmap hands decoding on to StbImageSharp.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using StbImageSharp;

namespace DevIL
{
	public static class DevIL
	{
		public static Bitmap LoadBitmap(string fileName)
		{
			var image = ImageResult.FromMemory(File.ReadAllBytes(fileName), ColorComponents.RedGreenBlueAlpha);
			var pixels = image.Data;
			for (int i = 0; i < pixels.Length; i += 4)
			{
				// RGBA to the BGRA order of a 32bpp ARGB bitmap
				var r = pixels[i];
				pixels[i] = pixels[i + 2];
				pixels[i + 2] = r;
			}

			var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
			var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			for (int y = 0; y < image.Height; y++)
				Marshal.Copy(pixels, y * image.Width * 4, data.Scan0 + y * data.Stride, image.Width * 4);
			bitmap.UnlockBits(data);
			return bitmap;
		}
	}
}
