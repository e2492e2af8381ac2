using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BelroNex.Context.Pages
{
    /// <summary>
    /// One blend layer. filename is an image path or "Value:N". bits and bitmapmask are set only
    /// while a blend runs.
    /// </summary>
    public class CMask : IDisposable
    {
        // allow optimization with masks clut or filled with a constant value
        public int ValueMask;
        public string filename;
        public IntPtr bits;
        public CBmp bitmapmask;

        public void Dispose()
        {
            if (bitmapmask != null)
            {
                bitmapmask.Dispose();
                bitmapmask = null;
            }
        }

        // colors to make blends with.
        public CMaskColor maskcolor = new CMaskColor();
    }

    public class CMaskColor : IDisposable
    {
        /// <summary>
        /// Multiplies the mask's opacity byte before it is scaled to 0-1.
        /// </summary>
        public double transparence;
        public int r;
        public int g;
        public int b;
        public string name;

        public void Dispose()
        {
        }
    }
}
