/*
 * Fills its parent with the last captured picture, or with black, when there is no live image, and
 * draws an optional faded logo and a red status band on top. Callers set Frame, CapturedUtc and
 * Watermark directly. The control never disposes Frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaLor
{
    public sealed class OutageFrame : Control
    {
        public Bitmap Frame;
        public DateTime CapturedUtc;
        public bool Watermark;

        public OutageFrame()
        {
            DoubleBuffered = true; BackColor = Color.Black; Dock = DockStyle.Fill;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            if (Frame != null)
            {
                // Scales the frame to fit while keeping its aspect ratio, then centres it. A
                // 1920×1080 frame in an 800×600 control gives scale min(0.417, 0.556) = 0.417, so
                // it is drawn at 800×450 with y = 75.
                double scale = Math.Min((double)Width / Frame.Width, (double)Height / Frame.Height);
                var bounds = new Rectangle((int)((Width - Frame.Width * scale) / 2),
                    (int)((Height - Frame.Height * scale) / 2),
                    (int)(Frame.Width * scale), (int)(Frame.Height * scale));
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(Frame, bounds);
            }
            if (Watermark)
            {
                using (var logo = TalneVik.Logo())
                {
                    // The logo is a third of the control's width, held between 50 and 180 px, and
                    // its height follows the logo's aspect ratio.
                    int width = Math.Min(180, Math.Max(50, Width / 3));
                    int height = width * logo.Height / logo.Width;
                    using (var attributes = new System.Drawing.Imaging.ImageAttributes())
                    {
                        var matrix = new System.Drawing.Imaging.ColorMatrix();
                        // Matrix33 scales the alpha channel, so the logo is drawn at 65% opacity.
                        matrix.Matrix33 = 0.65f;
                        attributes.SetColorMatrix(matrix);
                        graphics.DrawImage(logo, new Rectangle((Width - width) / 2, (Height - height) / 2, width, height),
                            0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes);
                    }
                }
            }
            // The capture time is converted from UTC to local time for display.
            string text = (Frame == null ? I18n.T("Kein Livebild verfügbar")
                : I18n.T("Kein Livebild · letztes Bild") + " "
                  + CapturedUtc.ToLocalTime().ToString("dd.MM. HH:mm:ss"));
            using (var band = new SolidBrush(Color.FromArgb(220, 170, 25, 30)))
                graphics.FillRectangle(band, 0, 0, Width, Math.Min(44, Height));
            // NoPrefix keeps an ampersand in the text from being drawn as a mnemonic underline.
            TextRenderer.DrawText(graphics, text, Font, new Rectangle(8, 4, Math.Max(1, Width - 16), 36),
                Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
