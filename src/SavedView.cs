/*
 * Defines a named grid layout of camera slots and a small text-prompt dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaLor
{
    public class SavedView
    {
        /// <summary>
        /// Each new instance gets a fresh GUID, and the default grid is 6 columns by 3 rows.
        /// </summary>
        public string Id = Guid.NewGuid().ToString(), Name = "";
        public int Columns = 6, Rows = 3;
        public List<string> Slots = new List<string>();
        /// <summary>
        /// Returning Name lets list and combo controls show the view by its name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public static class UiInput
    {
        /// <summary>
        /// Shows a fixed-size modal prompt and returns the trimmed text on OK, or null when the
        /// dialog is cancelled or closed. An OK with only spaces returns an empty string, which
        /// callers must tell apart from null. Enter and Escape work through AcceptButton and
        /// CancelButton.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string hint, string initial = "")
        {
            using (var dialog = new Form())
            {
                Theme.Form(dialog); dialog.Text = title; dialog.ClientSize = new Size(480, 180);
                dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                var label = new Label { Text = hint, Bounds = new Rectangle(22, 18, 432, 30) };
                var input = new TextBox { Text = initial, MaxLength = 64, Bounds = new Rectangle(22, 55, 432, 28) };
                var ok = Theme.Button("Speichern", null); ok.Bounds = new Rectangle(224, 112, 110, 38);
                ok.AutoSize = false; ok.DialogResult = DialogResult.OK;
                var cancel = Theme.Button("Abbrechen", null); cancel.Bounds = new Rectangle(344, 112, 110, 38);
                cancel.AutoSize = false; cancel.DialogResult = DialogResult.Cancel;
                dialog.Controls.AddRange(new Control[] { label, input, ok, cancel });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                dialog.Shown += (s, e) => { input.Focus(); input.SelectAll(); };
                return dialog.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
            }
        }
    }
}
