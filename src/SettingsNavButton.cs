/*
 * Draws a flat, left-aligned settings menu button that marks the selected entry with a thin accent
 * bar on its left edge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalsaLor
{
    /// <summary>Settings navigation button.</summary>
    public sealed class SettingsNavButton : Button
    {
        /// <summary>
        /// Setting this field does not repaint, so call Invalidate afterwards to show or hide the
        /// bar.
        /// </summary>
        public bool Selected;
        public SettingsNavButton()
        {
            AutoSize = false; Size = new Size(180, 46);
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            FlatAppearance.MouseOverBackColor = Color.FromArgb(55, 30, 33);
            FlatAppearance.MouseDownBackColor = Color.FromArgb(75, 30, 33);
            TextAlign = ContentAlignment.MiddleLeft; Padding = new Padding(16, 0, 0, 0);
            ForeColor = Theme.Text; BackColor = Theme.Card; Cursor = Cursors.Hand;
            Margin = new Padding(0, 0, 0, 6);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The bar is 3 px wide and inset 9 px at top and bottom, so at the default 46 px
            // height it is 28 px tall.
            if (Selected) using (var brush = new SolidBrush(Theme.Accent))
                e.Graphics.FillRectangle(brush, 0, 9, 3, Height - 18);
        }
    }
}
