/*
 * Draws a WinForms Button's ImageList image itself by hooking the button's Paint, MouseEnter and
 * MouseLeave events. The mouse events set a shared hover flag and force a repaint. The Paint
 * handler then draws a darker square while hovered, the image or a grayed copy when the button is
 * disabled, and a frame when the button has focus. The grayed copy is built on the first disabled
 * paint and kept for later paints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelroNex
{
    public class ButExtender
    {
        private Button _but;
        private Bitmap _bmpdisable;
        private bool _mouseover;

        public ButExtender(Button b)
        {
            _but = b;
            _but.Paint += But_Paint;
            _but.MouseEnter += But_MouseEnter;
            _but.MouseLeave += But_MouseLeave;
        }

        private void CreateBitmapDisable(Image img)
        {
            // Only pixels with nonzero alpha are recolored, so fully transparent pixels stay
            // transparent.
            _bmpdisable = new Bitmap(img);
            for (int i = 0; i < _bmpdisable.Width; i++)
            {
                for (int j = 0; j < _bmpdisable.Height; j++)
                {
                    Color c = _bmpdisable.GetPixel(i, j);
                    if (c.A != 0)
                    {
                        // The result always falls between 97 (black) and 54+66+9+97=226 (white),
                        // so disabled images look light and flat. Pure red (255,0,0) gives
                        // 54+97=151.
                        int gray = (int)(c.R * 54d / 255d + c.G * 66d / 255d + c.B * 9d / 255d + 97d);
                        // The three-argument FromArgb sets alpha to 255, so semi-transparent
                        // pixels become opaque gray.
                        c = Color.FromArgb(gray, gray, gray);
                        _bmpdisable.SetPixel(i, j, c);
                    }
                }
            }
        }

        private void But_Paint(object sender, PaintEventArgs e)
        {
            if (_but.ImageList == null || _but.ImageIndex == -1)
                return;

            // Each channel is lowered by 15 and clamped at 0; e.g. a control color of
            // (240,240,240) gives (225,225,225) for the hover square.
            Color background = Color.FromArgb(
                Math.Max(SystemColors.Control.R - 15, 0),
                Math.Max(SystemColors.Control.G - 15, 0),
                Math.Max(SystemColors.Control.B - 15, 0));

            e.Graphics.Clear(SystemColors.Control);
            if (_mouseover)
                using (var brush = new SolidBrush(background))
                    e.Graphics.FillRectangle(brush, 1, 1, 19, 19);

            if (!_but.Enabled)
            {
                // The grayed bitmap is built on the first disabled paint and reused afterwards.
                if (_bmpdisable == null)
                    using (var image = _but.ImageList.Images[_but.ImageIndex]) // a new copy on each read
                        CreateBitmapDisable(image);
                e.Graphics.DrawImage(_bmpdisable, 2, 2);
            }
            else
            {
                // The using disposes the copy returned by the indexer once it has been drawn.
                using (var image = _but.ImageList.Images[_but.ImageIndex])
                    e.Graphics.DrawImage(image, 2, 2);
            }

            if (_but.Focused)
            {
                e.Graphics.DrawRectangle(SystemPens.ControlDark, 1, 1, 19, 19);
            }
        }

        private void But_MouseEnter(object sender, EventArgs e)
        {
            _mouseover = true;
            // Invalidate triggers Paint so the hover square appears; MouseLeave does the same to
            // remove it.
            _but.Invalidate();
        }

        private void But_MouseLeave(object sender, EventArgs e)
        {
            _mouseover = false;
            _but.Invalidate();
        }
    }
}
