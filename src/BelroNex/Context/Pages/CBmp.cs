/*
 * Wraps one System.Drawing Bitmap and adds helpers that tolerate a missing image: loading from a
 * file (GDI+ first, then DevIL), export, resizing, best-fit and tiled drawing, and a counted
 * LockBits session that exposes Scan0 and Stride. Most members return 0, null, IntPtr.Zero or do
 * nothing when no bitmap is held, so callers test Active() rather than catch exceptions. The mask
 * methods load a source image and CMask bitmaps, lock them as 24bpp, and walk their pixels with
 * Marshal reads into a locked 32bpp ARGB result. They then unlock and dispose the inputs and hand
 * back a copy. Scan0 and Stride are only meaningful between Lock and the matching final Unlock,
 * and Clear releases any open lock before it disposes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DevIL;

namespace BelroNex.Context.Pages
{
    public class CBmp : IDisposable
    {
        // An internal Bitmap object
        private Bitmap m_bmp;
        // lock data counter
        private int m_datalock;
        // a bitmap session that was locked
        private BitmapData m_bmdata;

        /// <summary>
        /// Leaves the instance without a bitmap, so Active() is false until FromBitmap, FromHBitmap
        /// or ApplyMaskColor fills it.
        /// </summary>
        public CBmp()
        {
        }

        /// <summary>
        /// Exceptions from the Bitmap constructor, such as those for an invalid size, propagate;
        /// ApplyMaskColorOri relies on this and catches them.
        /// </summary>
        public CBmp(int w, int h, PixelFormat pf)
        {
            Clear();
            m_bmp = new Bitmap(w, h, pf);
        }

        /// <summary>
        /// The caller owns the returned Graphics and must dispose it; drawing on it changes this
        /// instance's bitmap directly.
        /// </summary>
        public Graphics GetGraphics()
        {
            if (!Active())
            {
                return null;
            }
            return Graphics.FromImage(m_bmp);
        }

        /// <summary>
        /// Returns an independent Bitmap owned by the caller; the mask methods use it so their
        /// result outlives the disposal of the temporary CBmp.
        /// </summary>
        public Bitmap GetCopyBitmap()
        {
            return new Bitmap(m_bmp);
        }

        /// <summary>
        /// A null, empty or nonexistent path leaves the object inactive instead of throwing. Any
        /// failure other than FileNotFoundException gets a second attempt through DevIL, and if
        /// that also fails the object stays empty.
        /// </summary>
        public CBmp(string fname)
        {
            if (string.IsNullOrEmpty(fname))
            {
                return;
            }
            if (!System.IO.File.Exists(fname))
            {
                return;
            }

            try
            {
                LoadViaMicrosoft(fname);
            }
            catch (System.IO.FileNotFoundException)
            {
                Clear();
            }
            catch
            {
                try
                {
                    LoadViaDevil(fname);
                }
                catch
                {
                    Clear();
                    return;
                }
            }
        }

        /// <summary>
        /// Only reached when the GDI+ load fails with something other than FileNotFoundException.
        /// </summary>
        private void LoadViaDevil(string fname)
        {
            m_bmp = DevIL.DevIL.LoadBitmap(fname);
        }

        /// <summary>
        /// The whole file is copied into memory so the file handle is closed when the using block
        /// ends, while the Image keeps reading from the MemoryStream.
        /// </summary>
        private void LoadViaMicrosoft(string fname)
        {
            using (System.IO.FileStream stream = new System.IO.FileStream(fname, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                int length = (int)stream.Length;
                byte[] bytes = new byte[length];
                stream.Read(bytes, 0, length);
                var memstream = new System.IO.MemoryStream(bytes); // left open: the image reads from it as long as it lives
                m_bmp = (Bitmap)Image.FromStream(memstream); // unlike new Bitmap, throws under mono too on an unknown format
            }
        }

        /// <summary>
        /// Does nothing when empty. FileMode.Create truncates an existing file. Any format outside
        /// the eight listed, including Png itself, is written as PNG.
        /// </summary>
        public void Export(string fname, ImageFormat format)
        {
            if (!Active())
            {
                return;
            }

            using (System.IO.FileStream stream = new System.IO.FileStream(fname, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                if (format.Equals(ImageFormat.Bmp) || format.Equals(ImageFormat.Emf) || format.Equals(ImageFormat.Exif) ||
                    format.Equals(ImageFormat.Gif) || format.Equals(ImageFormat.Icon) || format.Equals(ImageFormat.Jpeg) ||
                    format.Equals(ImageFormat.Tiff) || format.Equals(ImageFormat.Wmf))
                {
                    m_bmp.Save(stream, format);
                }
                else
                {
                    m_bmp.Save(stream, ImageFormat.Png);
                }
                stream.Flush();
            }
        }

        /// <summary>
        /// Releases the current image first; if the conversion throws, the object is left inactive.
        /// The handle passed in is not released here.
        /// </summary>
        public void FromHBitmap(IntPtr hbitmap)
        {
            Clear();
            try
            {
                m_bmp = System.Drawing.Image.FromHbitmap(hbitmap);
            }
            catch
            {
                m_bmp = null;
            }
        }

        /// <summary>
        /// Stores a copy, so the caller keeps ownership of bm and may dispose it.
        /// </summary>
        public void FromBitmap(Bitmap bm)
        {
            Clear();
            m_bmp = new Bitmap(bm);
        }

        /// <summary>
        /// Dispose(false) does no work, so Clear runs only through an explicit Dispose.
        /// </summary>
        ~CBmp()
        {
            Dispose(false);
        }

        // force the destroy of internal Bitmap data
        public void Clear()
        {
            // An open lock is released once, whatever depth the counter shows, before the bitmap
            // is disposed.
            if (m_datalock != 0)
            {
                m_bmp.UnlockBits(m_bmdata);
            }
            m_datalock = 0;
            if (m_bmp != null)
            {
                m_bmp.Dispose();
                m_bmp = null;
            }
        }

        // Dispose interface for IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //  Dispose called by Dispose and CBmp Destroyer
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear();
            }
        }

        // Checks the internal Bitmap object
        public bool Active()
        {
            return m_bmp != null;
        }

        public int Width
        {
            get
            {
                if (!Active())
                {
                    return 0;
                }
                return m_bmp.Width;
            }
        }

        public int Height
        {
            get
            {
                if (!Active())
                {
                    return 0;
                }
                return m_bmp.Height;
            }
        }

        /// <summary>
        /// Reads the locked data, so this is valid only while a Lock session is open; the Active
        /// check covers only the case with no bitmap.
        /// </summary>
        public IntPtr Scan0
        {
            get
            {
                if (!Active())
                {
                    return IntPtr.Zero;
                }
                return m_bmdata.Scan0;
            }
        }

        /// <summary>
        /// Row length in bytes of the locked layout, padding included; pixel offsets are y * Stride
        /// + x * bytes per pixel.
        /// </summary>
        public int Stride
        {
            get
            {
                if (!Active())
                {
                    return 0;
                }
                return m_bmdata.Stride;
            }
        }

        public void Draw(Graphics gc, int x, int y)
        {
            if (!Active())
            {
                return;
            }
            gc.DrawImage(m_bmp, x, y);
        }

        /// <summary>
        /// Drawing exceptions are swallowed, so a failed scaled draw is silently skipped.
        /// </summary>
        public void Draw(Graphics gc, int x, int y, int w, int h)
        {
            if (!Active())
            {
                return;
            }
            try
            {
                gc.DrawImage(m_bmp, x, y, w, h);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the largest rectangle with the bitmap's aspect ratio that is centred in the
        /// destination. It falls back to the full destination when empty, when any size is zero, or
        /// when the ratios match exactly. Example: a 400x200 source into 250x250 gives ratios 0.625
        /// and 1.25. That takes the else branch: Height = 50000/400 + 0.5 = 125.5 → 125, and Y =
        /// (250 − 125)/2 = 62, which gives (0, 62, 250, 125).
        /// </summary>
        public void GetBmpBestFitRect(int nDestWidth, int nDestHeight, ref Rectangle rect)
        {
            rect.X = 0;
            rect.Y = 0;
            rect.Width = nDestWidth;
            rect.Height = nDestHeight;
            if (!Active())
            {
                return;
            }
            int nSrcWidth = m_bmp.Width;
            int nSrcHeight = m_bmp.Height;
            if (nSrcWidth == 0 || nSrcHeight == 0 || nDestWidth == 0 || nDestHeight == 0)
            {
                return;
            }
            if ((nDestWidth / (double)nSrcWidth) == (nDestHeight / (double)nSrcHeight))
            {
                return;
            }
            // The destination is relatively wider, so the height fills it and the width shrinks.
            // The result is centred horizontally, and the + 0.5 rounds to the nearest pixel.
            if ((nDestWidth / (double)nSrcWidth) > (nDestHeight / (double)nSrcHeight))
            {
                rect.Width = (int)((nDestHeight * nSrcWidth) / (double)nSrcHeight + 0.5);
                rect.X = (int)((nDestWidth - rect.Width) / 2.0);
            }
            else
            {
                rect.Height = (int)((nDestWidth * nSrcHeight) / (double)nSrcWidth + 0.5);
                rect.Y = (int)((nDestHeight - rect.Height) / 2.0);
            }
        }

        public void DrawBestFit(Graphics gc, int x, int y, int w, int h)
        {
            if (!Active())
            {
                return;
            }
            Rectangle rect = new Rectangle();
            GetBmpBestFitRect(w, h, ref rect);
            // The best-fit rectangle is relative to the destination, so it is shifted by x and y.
            gc.DrawImage(m_bmp, x + rect.X, y + rect.Y, rect.Width, rect.Height);
        }


        // Replaces the current bitmap by a copy stretched to newW x newH pixels
        public void BitmapResize(int newW, int newH)
        {
            if (!Active())
            {
                return;
            }

            // Graphics.FromImage throws on indexed pixel formats, so palette images are promoted
            // to 32bpp ARGB.
            PixelFormat newpf = m_bmp.PixelFormat;
            if ((newpf & PixelFormat.Indexed) == PixelFormat.Indexed)
            {
                newpf = PixelFormat.Format32bppArgb;
            }

            Bitmap newbitmap;
            Graphics gc;
            try
            {
                newbitmap = new Bitmap(newW, newH, newpf);
                gc = Graphics.FromImage(newbitmap);
            }
            catch
            {
                // If the source's format still cannot back a Graphics, 32bpp ARGB is tried; if
                // that fails too, the image is left unchanged.
                try
                {
                    newbitmap = new Bitmap(newW, newH, PixelFormat.Format32bppArgb);
                    gc = Graphics.FromImage(newbitmap);
                }
                catch
                {
                    return;
                }
            }
            // The old bitmap is disposed only after the stretched copy has been drawn, so the
            // instance is never left without an image.
            gc.DrawImage(m_bmp, 0, 0, newW, newH);
            gc.Dispose();
            m_bmp.Dispose();
            m_bmp = newbitmap;
        }

        public void SetTransparentColorEnable(Color colorref)
        {
            if (!Active())
            {
                return;
            }
            m_bmp.MakeTransparent(colorref);
        }

        /// <summary>
        /// The caller owns the returned GDI handle; transparent pixels are composited onto white.
        /// </summary>
        public IntPtr GetHBitmap()
        {
            return m_bmp.GetHbitmap(Color.White);
        }

        /// <summary>
        /// For example, 32 for Format32bppArgb and 24 for Format24bppRgb.
        /// </summary>
        public int GetBPP()
        {
            return System.Drawing.Image.GetPixelFormatSize(m_bmp.PixelFormat);
        }

        /// <summary>
        /// The lock counter counts down from 0. The first Lock moves it to −1 and calls LockBits.
        /// Nested calls only decrement it and return the same Scan0, and in that case pf is
        /// ignored. If LockBits throws, the counter is restored and IntPtr.Zero is returned.
        /// </summary>
        public IntPtr Lock(PixelFormat pf)
        {
            if (!Active())
            {
                return IntPtr.Zero;
            }

            m_datalock--;
            if (m_datalock != -1)
            {
                return m_bmdata.Scan0;
            }

            //	Lock the bitmap's bits.  
            Rectangle rect = new Rectangle { Width = m_bmp.Width, Height = m_bmp.Height };

            // Get the bitmap data.
            try
            {
                m_bmdata = m_bmp.LockBits(rect, ImageLockMode.ReadOnly, pf);
            }
            catch
            {
                m_datalock++;
                return IntPtr.Zero;
            }

            return m_bmdata.Scan0;
        }

        /// <summary>
        /// Each Lock needs one Unlock. Example: Lock, Lock, Unlock leaves the counter at −1 and the
        /// bits still locked; the next Unlock brings it to 0 and calls UnlockBits.
        /// </summary>
        public void Unlock()
        {
            if (!Active())
            {
                return;
            }
            m_datalock++;
            if (m_datalock != 0)
            {
                return;
            }
            m_bmp.UnlockBits(m_bmdata);
            m_bmdata = null;
        }

        /// <summary>
        /// Composites layer 2 over layer 1 with alpha t3 = 1 − (1 − t2)(1 − t1). Each channel is
        /// (c2·t2 + c1·t1·(1 − t2)) / t3. Example: t1 = t2 = 0.5 gives t3 = 0.75, and r1 = 255, r2
        /// = 0 gives 63.75/0.75 = 85. At or below cliptrans the result is fully transparent black.
        /// Channels are clamped to 0–255.
        /// </summary>
        private void CombinedPixel(int r1, int g1, int b1, double t1, int r2, int g2, int b2, double t2, ref int r3, ref int g3, ref int b3, ref double t3, double cliptrans)
        {
            t3 = 1 - (1 - t2) * (1 - t1);
            if (t3 > 1.0)
            {
                t3 = 1.0;
            }
            if (t3 <= cliptrans)
            {
                r3 = 0;
                g3 = 0;
                b3 = 0;
                t3 = 0;
                return;
            }
            // When c1 is 0 its term is zero anyway, so this branch gives the same value as the
            // general formula.
            if (r1 == 0)
            {
                r3 = (int)(r2 * t2 / t3);
            }
            else
            {
                r3 = (int)((r2 * t2 + r1 * t1 * (1 - t2)) / t3);
            }
            if (g1 == 0)
            {
                g3 = (int)(g2 * t2 / t3);
            }
            else
            {
                g3 = (int)((g2 * t2 + g1 * t1 * (1 - t2)) / t3);
            }
            if (b1 == 0)
            {
                b3 = (int)(b2 * t2 / t3);
            }
            else
            {
                b3 = (int)((b2 * t2 + b1 * t1 * (1 - t2)) / t3);
            }
            if (r3 < 0)
            {
                r3 = 0;
            }
            if (r3 > 255)
            {
                r3 = 255;
            }
            if (g3 < 0)
            {
                g3 = 0;
            }
            if (g3 > 255)
            {
                g3 = 255;
            }
            if (b3 < 0)
            {
                b3 = 0;
            }
            if (b3 > 255)
            {
                b3 = 255;
            }
        }

        /// <summary>
        /// src and each mask filename are either an image path or "Value:&lt;n&gt;" for a constant.
        /// The output size comes from the source image, or else from the first mask bitmap that
        /// loads. Returns null on failure.
        /// </summary>
        public Bitmap ApplyMaskColorOri(int wdest, int hdest, CMask[] list, string src)
        {
            // gray level of the source, fixed value or read from the source bitmap
            int srccolor = 0;
            int nbmask = list.Length;

            CMask mask = null;
            CMask bottommask = null;
            CMask topmask = null;

            Rectangle rectl = new Rectangle(0, 0, 0, 0);

            CBmp bitmapsource = null;
            IntPtr bits = IntPtr.Zero;      // pointer to pixel color source

            int xx;
            if (src.IndexOf("Value:", StringComparison.Ordinal) < 0)
            {
                try
                {
                    // A missing file yields an inactive CBmp rather than an exception. Lock then
                    // returns Zero and srccolor stays 0, so every pixel comes out opaque black.
                    bitmapsource = new CBmp(src);
                }
                catch
                {
                    return null;
                }
                rectl.Width = bitmapsource.Width;
                rectl.Height = bitmapsource.Height;
                bits = bitmapsource.Lock(PixelFormat.Format24bppRgb);
            }
            else
            {
                // Substring(6) skips the six characters of "Value:"; for example "Value:128" gives
                // 128. int.Parse throws on non-numeric text.
                srccolor = int.Parse(src.Substring(6));
            }

            int imagewidth;
            int imageheight;

            //lock and open masks
            for (int nb = 0; nb <= nbmask - 1; nb++)
            {
                mask = list[nb];

                // Remembers the first two masks; the pixel loop uses them for i = 0 and 1, which
                // are the same objects as list[0] and list[1].
                if (nb == 0)
                {
                    bottommask = mask;
                }
                else
                {
                    if (nb == 1)
                    {
                        topmask = mask;
                    }
                }

                if (mask.filename.IndexOf("Value:", StringComparison.Ordinal) < 0)
                {
                    // Reset first, so a mask bitmap that is dropped below contributes a
                    // transparency of 0.
                    mask.ValueMask = 0;
                    // read the mask bitmap
                    try
                    {
                        mask.bitmapmask = new CBmp(mask.filename);
                    }
                    catch
                    {
                        return null;
                    }
                    if (!mask.bitmapmask.Active())
                    {
                        mask.bitmapmask = null;
                        mask.bits = IntPtr.Zero;
                    }
                    else
                    {
                        int widthmask = mask.bitmapmask.Width;
                        int heightmask = mask.bitmapmask.Height;
                        // With no source bitmap, the first mask that loads fixes the output size.
                        if (rectl.Width == 0 && rectl.Height == 0)
                        {
                            rectl.Width = widthmask;
                            rectl.Height = heightmask;
                        }
                        // A mask whose size differs from the output is dropped rather than
                        // rescaled.
                        if (rectl.Width != widthmask || rectl.Height != heightmask)
                        {
                            mask.bitmapmask.Dispose();
                            mask.bitmapmask = null;
                            mask.bits = IntPtr.Zero;
                        }
                        else
                        {
                            mask.bits = mask.bitmapmask.Lock(PixelFormat.Format24bppRgb);
                        }
                    }
                }
                else
                {
                    mask.bitmapmask = null;
                    mask.bits = IntPtr.Zero;
                    mask.ValueMask = int.Parse(mask.filename.Substring(6));
                }
            }
            // create the empty page to arm blend operations if not yet exists
            if (rectl.Width == 0 && rectl.Height == 0)
            {
                // With no bitmap at all, the requested size is used, or 100 when it is zero.
                rectl.Width = wdest == 0 ? 100 : wdest;
                rectl.Height = hdest == 0 ? 100 : hdest;
            }

            if (wdest == 0 && hdest == 0)
            {
                wdest = rectl.Width;
                hdest = rectl.Height;
            }

            imagewidth = rectl.Width;
            imageheight = rectl.Height;
            CBmp newbmp;

            // create the destination texture
            try
            {
                newbmp = new CBmp(imagewidth, imageheight, PixelFormat.Format32bppArgb);
            }
            catch
            {
                return null;
            }
            // The result is locked as 32bpp ARGB, whose bytes lie in memory as B, G, R, A.
            newbmp.Lock(PixelFormat.Format32bppArgb);

            // start application of all masks to create transparency
            int blendr;
            int blendg;
            int blendb;  // grayscale color to native

            int outr;
            int outg;
            int outb;
            int out_r;
            int out_g;
            int out_b;
            int out_r1;
            int out_g1;
            int out_b1;

            double trans;    // transparence of destination
            double trr;      // transparence of the combined layer
            double transmask;
            double colortrans;
            double outtrans;

            outr = 0;
            blendr = 0;
            out_r1 = 0;
            out_r = 0;
            outg = 0;
            blendg = 0;
            out_g1 = 0;
            out_g = 0;
            outb = 0;
            blendb = 0;
            out_b1 = 0;
            out_b = 0;
            outtrans = 0;
            colortrans = 0;
            trr = 0;
            trans = 255.0;

            for (int y = 0; y <= imageheight - 1; y++)
            {
                for (int x = 0; x <= imagewidth - 1; x++)
                {
                    if (bits != IntPtr.Zero)
                    {
                        // The first byte of a 24bpp pixel, which is blue, is taken as the gray
                        // level of the source.
                        xx = x * 3;
                        //ptr destination pixel
                        srccolor = Marshal.ReadByte(bits, y * bitmapsource.Stride + (xx));
                    }

                    // Pure black or white source pixels are copied as opaque gray, and the masks
                    // are skipped.
                    if (srccolor == 0 || srccolor == 255)
                    {
                        xx = y * newbmp.Stride + x * 4;
                        Marshal.WriteByte(newbmp.Scan0, xx, (byte)srccolor);
                        Marshal.WriteByte(newbmp.Scan0, xx + 1, (byte)srccolor);
                        Marshal.WriteByte(newbmp.Scan0, xx + 2, (byte)srccolor);
                        Marshal.WriteByte(newbmp.Scan0, xx + 3, 255);
                        continue;
                    }

                    // determines the color to use as background = color linked to grayscale
                    double graypercent = srccolor / 127.0;
                    if (srccolor <= 127)
                    {
                        //source color black or dark gray
                        outr = 0;
                        outg = 0;
                        outb = 0;
                        outtrans = 1 - graypercent;
                    }
                    else
                    {
                        //source color white or light gray
                        outr = 255;
                        outg = 255;
                        outb = 255;
                        outtrans = (srccolor - 127) / 127.0;
                    }

                    for (int i = 0; i <= nbmask - 1; i++)
                    {
                        if (i == 0)
                        {
                            mask = bottommask;
                        }
                        else
                        {
                            if (i == 1)
                            {
                                mask = topmask;
                            }
                            else
                            {
                                mask = list[i];
                            }
                        }

                        CMaskColor em = mask.maskcolor;
                        if (mask.bits != IntPtr.Zero)
                        {
                            //ptr mask pixel
                            transmask = Marshal.ReadByte(mask.bits, y * mask.bitmapmask.Stride + (x * 3));
                        }
                        else
                        {
                            // utilise la transparence donnee par maskn
                            transmask = mask.ValueMask;
                        }
                        transmask = transmask * em.transparence;
                        // determines the deep color to use correspond to grayN scale
                        blendr = (int)(em.r * graypercent);
                        blendg = (int)(em.g * graypercent);
                        blendb = (int)(em.b * graypercent);
                        // source translucency percentage
                        colortrans = transmask / 255.0;
                        // percentage of transparence of destination
                        if (i == 0)
                        {
                            // The first mask puts its tint over the gray base and starts the
                            // running colour and alpha. Each later mask puts its tint over the
                            // base into a temporary layer, and the running result is then
                            // composited on top of that layer.
                            CombinedPixel(outr, outg, outb, outtrans, blendr, blendg, blendb, colortrans, ref out_r, ref out_g, ref out_b, ref trans, 0.008);
                        }
                        else
                        {
                            CombinedPixel(outr, outg, outb, outtrans, blendr, blendg, blendb, colortrans, ref out_r1, ref out_g1, ref out_b1, ref trr, 0.00005);
                            CombinedPixel(out_r1, out_g1, out_b1, trr, out_r, out_g, out_b, trans, ref out_r, ref out_g, ref out_b, ref trans, 0.00005);
                        }
                    }

                    // trans is a 0–1 fraction here; fully transparent pixels get white colour
                    // bytes.
                    byte alpha = (byte)(trans * 255.0);
                    xx = y * newbmp.Stride + x * 4;
                    Marshal.WriteByte(newbmp.Scan0, xx + 3, alpha);

                    if (alpha == 0)
                    {
                        Marshal.WriteByte(newbmp.Scan0, xx, 255);
                        Marshal.WriteByte(newbmp.Scan0, xx + 1, 255);
                        Marshal.WriteByte(newbmp.Scan0, xx + 2, 255);
                    }
                    else
                    {
                        // Written in B, G, R order to match the 32bpp ARGB memory layout.
                        Marshal.WriteByte(newbmp.Scan0, xx, (byte)out_b);
                        Marshal.WriteByte(newbmp.Scan0, xx + 1, (byte)out_g);
                        Marshal.WriteByte(newbmp.Scan0, xx + 2, (byte)out_r);
                    }
                }
            }

            // as images are completed unlock and close them to free memory
            if (bitmapsource != null)
            {
                bitmapsource.Unlock();
                bitmapsource.Dispose();
            }

            newbmp.Unlock();
            // The mask fields are reset so the CMask objects no longer refer to disposed bitmaps.
            for (int nb = 0; nb <= nbmask - 1; nb++)
            {
                CMask mk = list[nb];

                if (mk.bitmapmask != null)
                {
                    mk.bitmapmask.Unlock();
                    mk.bitmapmask.Dispose();
                    mk.bitmapmask = null;
                    mk.bits = IntPtr.Zero;
                }
            }
            // The copy is returned, and the using block disposes the working CBmp afterwards.
            using (newbmp) return (newbmp.GetCopyBitmap());
        }

        /// <summary>
        /// Needs exactly one mask. The source supplies the colour and the mask supplies the alpha.
        /// If the mask is missing or its size differs, the source's own Bitmap is returned
        /// unmasked.
        /// </summary>
        public Bitmap RebuildPNGfromJPGND(int wdest, int hdest, CMask[] list, string src)
        {
            if (list.Length != 1)
            {
                return null;
            }
            CBmp newbmp = new CBmp(src);
            if (!newbmp.Active())
            {
                return null;
            }
            CMask mask = list[0];
            mask.bitmapmask = new CBmp(mask.filename);
            if (!mask.bitmapmask.Active())
            {
                mask.bitmapmask = null;
                return newbmp.m_bmp;
            }
            Rectangle rectl = new Rectangle { Width = newbmp.Width, Height = newbmp.Height };
            int widthmask = mask.bitmapmask.Width;
            int heightmask = mask.bitmapmask.Height;
            if (rectl.Width != widthmask || rectl.Height != heightmask)
            {
                mask.bitmapmask.Dispose();
                mask.bitmapmask = null;
                return newbmp.m_bmp;
            }
            int newWidth = rectl.Width;
            int newHeight = rectl.Height;
            CBmp bmpNew = new CBmp(newWidth, newHeight, PixelFormat.Format32bppArgb);
            bmpNew.Lock(PixelFormat.Format32bppArgb);
            newbmp.Lock(PixelFormat.Format24bppRgb);
            mask.bitmapmask.Lock(PixelFormat.Format24bppRgb);
            int i, j, k;
            byte c;
            for (int y = 0; y <= newHeight - 1; y++)
            {
                for (int xx = 0; xx <= newWidth - 1; xx++)
                {
                    // Byte offsets of the pixel in the 24bpp source, the 24bpp mask and the 32bpp
                    // result.
                    i = y * newbmp.Stride + xx * 3;
                    j = y * mask.bitmapmask.Stride + xx * 3;
                    k = y * bmpNew.Stride + xx * 4;
                    c = Marshal.ReadByte(newbmp.Scan0, i);
                    Marshal.WriteByte(bmpNew.Scan0, k, c);
                    c = Marshal.ReadByte(newbmp.Scan0, i + 1);
                    Marshal.WriteByte(bmpNew.Scan0, k + 1, c);
                    c = Marshal.ReadByte(newbmp.Scan0, i + 2);
                    Marshal.WriteByte(bmpNew.Scan0, k + 2, c);
                    // Byte 2 of a 24bpp pixel is red, and it becomes the output alpha.
                    c = Marshal.ReadByte(mask.bitmapmask.Scan0, j + 2);
                    Marshal.WriteByte(bmpNew.Scan0, k + 3, c);

                }
            }
            mask.bitmapmask.Unlock();
            mask.bitmapmask.Dispose();
            mask.bitmapmask = null;
            newbmp.Unlock();
            newbmp.Dispose();
            bmpNew.Unlock();
            using (bmpNew) return (bmpNew.GetCopyBitmap());

        }

        /// <summary>
        /// Replaces the current image. A src containing "jpgnd" with exactly one mask takes the
        /// alpha-copy path; everything else goes through the general blend. A null result leaves
        /// the object inactive.
        /// </summary>
        public void ApplyMaskColor(int w, int h, CMask[] list, string src)
        {
            Clear();
            if (src.IndexOf("jpgnd", StringComparison.Ordinal) >= 0)
            {
                if (list.Length == 1)
                {
                    m_bmp = RebuildPNGfromJPGND(w, h, list, src);
                    return;
                }
            }
            m_bmp = ApplyMaskColorOri(w, h, list, src);
        }


        /// <summary>
        /// Tiles the bitmap from the offset at native size until the next tile would start at or
        /// beyond w and h; the do-while loops draw at least one tile. Tiles whose right or bottom
        /// edge is at or before 0 are skipped. Example: a 100x80 bitmap with w = 250, h = 100 and
        /// zero offset gives x = 0, 100, 200 and y = 0, 80, which is six tiles.
        /// </summary>
        public bool DrawMosaic(Graphics gc, int offsetx, int offsety, int w, int h)
        {
            if (!Active())
            {
                return false;
            }
            int dx = m_bmp.Width;
            int dy = m_bmp.Height;
            int x = -dx;
            do
            {
                x += dx;
                int y = -dy;
                do
                {
                    y += dy;
                    if ((offsetx + x + dx > 0) && (offsety + y + dy > 0))
                    {
                        Draw(gc, offsetx + x, offsety + y);
                    }
                } while (y + dy < h);
            } while (x + dx < w);
            return true;
        }



    }


}
