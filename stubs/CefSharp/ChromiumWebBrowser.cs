// Stand-in for CefSharp (Chromium embedded), a renderer that is not served here and can't run under mono.
// It renders nothing: a page loads when its address is a file that exists, no script runs,
// and a screenshot is a blank PNG of the browser's size.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
	public static class Cef
	{
		public static bool? IsInitialized { get; private set; }

		public static bool Initialize()
		{
			IsInitialized = true;
			return true;
		}
	}

	public class LoadUrlAsyncResponse
	{
		public LoadUrlAsyncResponse(bool success) => Success = success;
		public bool Success { get; }
	}

	public class JavascriptResponse
	{
		public bool Success { get; set; }
		public object Result { get; set; }
	}
}

namespace CefSharp.OffScreen
{
	public class ChromiumWebBrowser : IDisposable
	{
		private readonly string _address;

		public ChromiumWebBrowser(string address, object browserSettings = null, object requestContext = null,
			bool automaticallyCreateBrowser = true, Action<object> onAfterBrowserCreated = null, bool useLegacyRenderHandler = true)
		{
			_address = address;
		}

		public Size Size { get; set; }
		public bool IsDisposed { get; private set; }

		public Task<LoadUrlAsyncResponse> WaitForInitialLoadAsync()
		{
			var loaded = Uri.TryCreate(_address, UriKind.Absolute, out var uri) && uri.IsFile && File.Exists(uri.LocalPath);
			return Task.FromResult(new LoadUrlAsyncResponse(loaded));
		}

		public Task<JavascriptResponse> EvaluateScriptAsync(string script) => Task.FromResult(new JavascriptResponse { Success = false });

		public Task<byte[]> CaptureScreenshotAsync()
		{
			using (var bitmap = new Bitmap(Size.Width, Size.Height))
			using (var stream = new MemoryStream())
			{
				using (var g = Graphics.FromImage(bitmap))
					g.Clear(Color.White);
				bitmap.Save(stream, ImageFormat.Png);
				return Task.FromResult(stream.ToArray());
			}
		}

		public void Dispose() => IsDisposed = true;
	}
}
