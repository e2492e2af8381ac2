/*
 * Wraps the WinForms clipboard under the same class name, so every call is fully qualified to
 * reach the framework class. GetPasteInfo reports whether anything pasteable is present. It probes
 * a list of formats on its own STA background thread and gives up after 250 ms, so a clipboard
 * held by another process cannot block the caller. The other methods pass straight through on the
 * caller's thread.
 */
using System;
using System.Windows.Forms;

namespace BelroNex
{
    public static class Clipboard
    {
        /// <summary>
        /// The default is a non-blank string, so this format is probed unless the value is set to
        /// null, empty or whitespace.
        /// </summary>
        public static string CustomFormatID { get; set; } = "Not Assign";

        public static bool GetPasteInfo()
        {
            bool result = false;
            bool hasCustomFormat = !string.IsNullOrWhiteSpace(CustomFormatID);

            // The checks stop at the first matching format. An ExternalException, raised when the
            // clipboard cannot be opened, counts as nothing to paste.
            Func<bool> getResult = () =>
            {
                try
                {
                    if (hasCustomFormat && System.Windows.Forms.Clipboard.ContainsData(CustomFormatID)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Text)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.OemText)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.UnicodeText)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.FileDrop)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.SymbolicLink)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Bitmap)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Dib)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.EnhancedMetafile)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Html)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.MetafilePict)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Riff)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Rtf)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.Tiff)) return true;
                    if (System.Windows.Forms.Clipboard.ContainsData(DataFormats.WaveAudio)) return true;
                    return false;
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    return false;
                }
            };

            try
            {
                // The worker writes result, and the caller reads it only after Join succeeds.
                // Being a background thread, a hung probe does not keep the process alive.
                var t = new System.Threading.Thread(() => result = getResult())
                {
                    IsBackground = true
                };
                // WinForms clipboard calls need a single-threaded apartment.
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                // On timeout the worker keeps running, and its later write to result is ignored.
                if (!t.Join(250)) return false;
                return result;
            }
            catch
            {
                // Any failure to create or start the thread is reported as false.
                return false;
            }
        }

        public static string GetText()
        {
            // These direct calls run on the caller's thread, which must itself be STA.
            return System.Windows.Forms.Clipboard.GetText();
        }

        public static bool ContainsText()
        {
            return System.Windows.Forms.Clipboard.ContainsText();
        }

        public static IDataObject GetDataObject()
        {
            return System.Windows.Forms.Clipboard.GetDataObject();
        }

        public static void SetDataObject(DataObject newdata)
        {
            System.Windows.Forms.Clipboard.SetDataObject(newdata);
        }
    }
}
