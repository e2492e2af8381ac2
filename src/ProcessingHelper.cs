/*
 * Counts work in progress, renders a web page off-screen with CefSharp into a PNG file, and packs
 * dotted version strings into one 32-bit number. Each Start call raises a shared counter, and
 * disposing the returned token lowers it exactly once, so callers should dispose every token, for
 * example in a using block, for IsProcessing to fall back to false. The snapshot helper needs Cef
 * to be initialized already.
 */
using BelroNex.Context;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace BelroNex.Helpers
{
    public class ProcessingHelper
    {
        /// <summary>
        /// Number of tokens from Start not yet disposed, changed only through Interlocked so
        /// concurrent callers keep it consistent.
        /// </summary>
        private int _processingCount;

        /// <summary>
        /// Two Start calls and one Dispose leave the count at 1, so this still reports true.
        /// </summary>
        public bool IsProcessing => Volatile.Read(ref _processingCount) > 0;

        public IDisposable Start()
        {
            Interlocked.Increment(ref _processingCount);
            return new ProcessingToken(this);
        }

        private void Stop()
        {
            Interlocked.Decrement(ref _processingCount);
        }

        private sealed class ProcessingToken : IDisposable
        {
            private ProcessingHelper _owner;
            private int _disposed;

            public ProcessingToken(ProcessingHelper owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Only the first Dispose sees 0 here; repeated or concurrent calls return early,
                // so one token never lowers the count twice.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                _owner?.Stop();
                _owner = null;
            }
        }

        public static class CefSharpSnapshotHelper
        {
            public static async Task<bool> CaptureSnapshotAsync(
                string url,
                string outputPath,
                int width,
                int height,
                bool autoHeight)
            {
                // Anything other than true, including a null result, returns false before any
                // browser is created.
                if (CefSharp.Cef.IsInitialized != true)
                {
                    return false;
                }

                using var browser = new CefSharp.OffScreen.ChromiumWebBrowser(url, null, null, true, null, true);
                // Sizes below 1 are clamped to 1.
                browser.Size = new System.Drawing.Size(Math.Max(1, width), Math.Max(1, height));

                var loadResponse = await browser.WaitForInitialLoadAsync().ConfigureAwait(false);
                // A missing or failed initial load returns false and writes no file.
                if (loadResponse == null || !loadResponse.Success)
                {
                    return false;
                }

                if (autoHeight)
                {
                    // Takes the larger of the body and root scroll heights as the full page
                    // height.
                    var heightResponse = await browser
                        .EvaluateScriptAsync("Math.max(document.body.scrollHeight, document.documentElement.scrollHeight)")
                        .ConfigureAwait(false);
                    var resultText = heightResponse?.Result?.ToString();
                    if (heightResponse?.Success == true && resultText != null)
                    {
                        try
                        {
                            // Only the height changes: width 800, height 600 and a measured 2400
                            // give 800x2400. Text that is not an integer, or does not fit an int,
                            // keeps the original size.
                            var measured = int.Parse(
                                resultText,
                                System.Globalization.CultureInfo.InvariantCulture);
                            browser.Size = new System.Drawing.Size(
                                Math.Max(1, width),
                                Math.Max(1, measured));
                        }
                        catch (FormatException)
                        {
                            // Ignore and keep original size.
                        }
                        catch (OverflowException)
                        {
                            // Ignore and keep original size.
                        }
                    }
                }

                // The pause and second load wait run whether or not the size changed.
                await Task.Delay(100).ConfigureAwait(false);
                await browser.WaitForInitialLoadAsync();

                // The screenshot bytes are decoded to a Bitmap and re-saved as PNG; true is
                // returned only after saving, and errors from capture or save propagate.
                var bytes = await browser.CaptureScreenshotAsync();
                using var stream = new MemoryStream(bytes);
                using var image = new System.Drawing.Bitmap(stream);
                image.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                return true;
            }
        }
    }

    public static class VersionUtilities
    {
        public static uint FormatVersionStringAsDWORD(string versionString)
        {
            if (versionString == null)
            {
                return 0;
            }

            versionString = versionString.Trim();
            if (versionString.Length == 0)
            {
                return 0;
            }

            uint major = 0;
            uint minor = 0;
            uint build = 0;
            uint revision = 0;

            var segments = versionString.Split('.');
            if (segments.Length >= 1)
            {
                _ = uint.TryParse(segments[0], out major);
            }
            if (segments.Length >= 2)
            {
                _ = uint.TryParse(segments[1], out minor);
            }
            if (segments.Length >= 3)
            {
                _ = uint.TryParse(segments[2], out build);
            }
            if (segments.Length >= 4)
            {
                _ = uint.TryParse(segments[3], out revision);
            }

            return ((major & 0xFF) << 24)
                | ((minor & 0xFF) << 16)
                | ((build & 0xFF) << 8)
                | (revision & 0xFF);
        }

        /// <summary>
        /// Returns the packed number, not a decimal reading: "1.2" gives 16908288, not 1.2.
        /// </summary>
        public static double VersionStringToDouble(string versionString)
        {
            return FormatVersionStringAsDWORD(versionString);
        }
    }
}
