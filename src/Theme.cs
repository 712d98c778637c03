/*
 * Holds the shared dark palette and two helpers that apply it: one builds flat buttons in the card
 * colour, and the other styles a whole window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaLor
{
    internal static class Theme
    {
        public static Color Bg = Color.FromArgb(14, 14, 16), Card = Color.FromArgb(30, 30, 33), Text = Color.FromArgb(240, 240, 242);
        public static Color Muted = Color.FromArgb(165, 165, 172), Accent = Color.FromArgb(217, 25, 29), Warn = Color.FromArgb(255, 185, 82);
        /// <summary>
        /// UseMnemonic false shows "&amp;" literally. The 32-pixel minimum keeps the height fixed
        /// while AutoSize grows the width, and a null action attaches no handler.
        /// </summary>
        public static Button Button(string text, EventHandler action) { var b = new Button { Text = text, UseMnemonic = false, AutoSize = true, Height = 32, MinimumSize = new Size(0, 32), FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Text, Margin = new Padding(4) }; b.FlatAppearance.BorderColor = Color.FromArgb(65, 65, 70); if (action != null) { b.Click += action; } return b; }
        /// <summary>
        /// The icon is taken from the running assembly's file. Dpi auto-scaling sizes the form by
        /// the screen's DPI.
        /// </summary>
        public static void Form(Form f) { I18n.Watch(f); f.Icon = Icon.ExtractAssociatedIcon(typeof(Theme).Assembly.Location); f.BackColor = Bg; f.ForeColor = Text; f.Font = new Font("Segoe UI", 9F); f.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi; }
    }
}
