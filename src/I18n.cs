/*
 * Translates interface text at runtime and shows dark modal dialogs whose text goes through the
 * same lookup. A table loaded once from an embedded resource maps each German source string to its
 * eight language columns; T returns the matching cell, splits multi-line text, or swaps a known
 * leading phrase. Watch hooks a control tree so labels, buttons, group boxes and forms are
 * translated when created or re-texted, with each source text kept in a weak table so a later
 * Language change can translate again from it. Menu items are translated whenever their menu
 * opens.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
namespace CalsaLor {
public static class I18n {
    /// <summary>
    /// Codes and Names line up by index, and T reads a row's cell at the Codes position, so
    /// resource columns must follow this order.
    /// </summary>
    public static readonly string[] Codes = {"de","it","en","sl","pl","uk","es","fr"};
    public static readonly string[] Names = {"Deutsch","Italiano","English","Slovenščina","Polski","Українська","Español","Français"};
    private static string current = "de";
    private static bool applying;
    /// <summary>
    /// The key is a row's first cell, which is the "de" column, the text T returns unchanged for
    /// German.
    /// </summary>
    private static readonly Dictionary<string,string[]> words = new Dictionary<string,string[]>();
    /// <summary>
    /// Weak tables drop their entries together with the controls and keep no control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control,object> watched = new ConditionalWeakTable<Control,object>();
    private static readonly ConditionalWeakTable<object,Source> sources = new ConditionalWeakTable<object,Source>();
    static I18n() {
        // Lines without exactly eight cells are skipped, and a repeated key overwrites the earlier
        // row. If the resource is missing the StreamReader constructor throws, and the first use
        // of I18n fails.
        using (Stream stream = typeof(I18n).Assembly.GetManifestResourceStream("Languages.tsv")) using (var reader = new StreamReader(stream, Encoding.UTF8)) { string line; while ((line = reader.ReadLine()) != null) { string[] cells = line.Split('|'); if (cells.Length == 8) words[cells[0]] = cells; } }
    }
    /// <summary>
    /// An unknown code falls back to "de", and every open form is translated again.
    /// </summary>
    public static string Language { get { return current; } set { current = Codes.Contains(value) ? value : "de"; foreach (Form form in Application.OpenForms) Apply(form); } }
    public static string T(string text) {
        if (string.IsNullOrEmpty(text) || current == "de") return text;
        int idx = Array.IndexOf(Codes, current);
        string[] row;
        if (words.TryGetValue(text, out row)) return row[idx];
        // Multi-line text that is not a key is translated line by line.
        string[] lines = text.Split('\n'); if (lines.Length > 1) return string.Join("\n", lines.Select(T));
        // Longest keys are tried first, so a longer phrase wins over a shorter one it begins with.
        // A key of five or more characters followed by " · ", ": " or " (" is swapped and the rest
        // is kept as is; with a key "Kamera", "Kamera (2)" becomes that row's cell plus " (2)".
        foreach (var pair in words.OrderByDescending(p => p.Key.Length)) {
            if (pair.Key == "Freies Feld · Kamera hierher ziehen" && text.EndsWith(pair.Key)) return text.Substring(0, text.Length - pair.Key.Length) + pair.Value[idx];
            if (pair.Key.Length >= 5 && (text.StartsWith(pair.Key + " · ") || text.StartsWith(pair.Key + ": ") || text.StartsWith(pair.Key + " (") || (text.StartsWith(pair.Key + " ") && pair.Key.EndsWith(":"))))
                return pair.Value[idx] + text.Substring(pair.Key.Length);
        }
        return text;
    }
    /// <summary>
    /// Only these types are translated; text boxes keep what the user typed.
    /// </summary>
    private static bool Translate(Control c) { return c is Label || c is ButtonBase || c is Form || c is GroupBox; }
    private static void Update(Control c) {
        if (!Translate(c)) return;
        // The first visit records the current text as the source, and later updates translate from
        // it instead of from text that was already translated.
        Source source; if (!sources.TryGetValue(c, out source)) { source = new Source { Text = c.Text }; sources.Add(c, source); }
        // applying silences the TextChanged handler in Watch, so the translated text is not saved
        // as a new source.
        applying = true; try { c.Text = T(source.Text); } finally { applying = false; }
    }
    public static string Original(Control c) { Source source; return sources.TryGetValue(c, out source) ? source.Text : c.Text; }
    public static void Watch(Control c) {
        // The marker makes a repeat Watch on the same control do nothing.
        object marker; if (watched.TryGetValue(c, out marker)) return; watched.Add(c, new object()); Update(c);
        if (c is TextBoxBase) { c.BackColor = Color.FromArgb(48,48,53); c.ForeColor = Color.White; }
        // Text set later by code becomes the new source and is translated at once.
        c.TextChanged += (s,e) => { if (!applying && Translate(c)) { Source source; if (sources.TryGetValue(c, out source)) source.Text = c.Text; Update(c); } };
        c.ControlAdded += (s,e) => Watch(e.Control);
        c.ContextMenuStripChanged += (s,e) => Menu(c.ContextMenuStrip);
        Menu(c.ContextMenuStrip);
        foreach (Control child in c.Controls) Watch(child);
    }
    private static void Menu(ContextMenuStrip menu) {
        if (menu == null) return;
        // Translating at Opening picks up items added after Watch and the language in use at that
        // moment.
        menu.Opening += (s,e) => { foreach (ToolStripItem item in menu.Items) MenuItem(item); };
    }
    public static void SetMenuText(ToolStripItem item, string text) {
        // For items whose text code changes, this stores the source so MenuItem translates it
        // again when the menu opens.
        Source source; if (!sources.TryGetValue(item, out source)) { source = new Source(); sources.Add(item, source); }
        source.Text = text; item.Text = T(text);
    }
    private static void MenuItem(ToolStripItem item) {
        Source source; if (!sources.TryGetValue(item, out source)) { source = new Source { Text = item.Text }; sources.Add(item, source); }
        item.Text = T(source.Text);
        var dropdown = item as ToolStripDropDownItem;
        if (dropdown != null) foreach (ToolStripItem child in dropdown.DropDownItems) MenuItem(child);
    }
    /// <summary>
    /// Walks the whole tree, watched or not, and Invalidate makes owner-drawn items such as
    /// PkComboBox rows repaint in the new language.
    /// </summary>
    public static void Apply(Control c) { Update(c); c.Invalidate(); foreach (Control child in c.Controls) Apply(child); }
    private sealed class Source { public string Text; }
}
public static class UiMessage {
    /// <summary>
    /// Every overload passes on to the five-argument form, which defaults owner to null, buttons to
    /// OK and icon to None.
    /// </summary>
    public static DialogResult Show(string text) { return Show(null, text, "PK Camera Wall", MessageBoxButtons.OK, MessageBoxIcon.None); }
    public static DialogResult Show(string text, string title) { return Show(null, text, title, MessageBoxButtons.OK, MessageBoxIcon.None); }
    public static DialogResult Show(string text, string title, MessageBoxButtons buttons) { return Show(null, text, title, buttons, MessageBoxIcon.None); }
    public static DialogResult Show(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon) { return Show(null, text, title, buttons, icon); }
    public static DialogResult Show(IWin32Window owner, string text) { return Show(owner, text, "PK Camera Wall", MessageBoxButtons.OK, MessageBoxIcon.None); }
    public static DialogResult Show(IWin32Window owner, string text, string title) { return Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.None); }
    public static DialogResult Show(IWin32Window owner, string text, string title, MessageBoxButtons buttons) { return Show(owner, text, title, buttons, MessageBoxIcon.None); }
    public static DialogResult Show(IWin32Window owner, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon) {
        using (var font = new Font("Segoe UI", 10)) using (var programIcon = Icon.ExtractAssociatedIcon(typeof(UiMessage).Assembly.Location))
        using (var form = new Form { Text = I18n.T(title), BackColor = Color.FromArgb(24,24,27), ForeColor = Color.White, Font = font, ClientSize = new Size(590, 260), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
            form.Icon = programIcon;
            var label = new Label { Text = I18n.T(text), Dock = DockStyle.Fill, Padding = new Padding(22), AutoEllipsis = true };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(15,8,15,8), FlowDirection = FlowDirection.RightToLeft };
            // In the right-to-left flow the first button added is the rightmost one. Cancel, or
            // else No, becomes CancelButton, so for YesNoCancel, Esc returns Cancel.
            Action<string,DialogResult> add = (name, result) => { var b = new Button { Text = I18n.T(name), DialogResult = result, AutoSize = true, MinimumSize = new Size(90,35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(48,48,53), ForeColor = Color.White, Margin = new Padding(5) }; panel.Controls.Add(b); if (result == DialogResult.Cancel || result == DialogResult.No && form.CancelButton == null) form.CancelButton = b; };
            // Captions are German source strings passed through T. Any buttons value other than
            // these three, RetryCancel for one, gets a single OK.
            if (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel) { if (buttons == MessageBoxButtons.YesNoCancel) add("Abbrechen", DialogResult.Cancel); add("Nein", DialogResult.No); add("Ja", DialogResult.Yes); }
            else { if (buttons == MessageBoxButtons.OKCancel) add("Abbrechen", DialogResult.Cancel); add("OK", DialogResult.OK); }
            form.Controls.Add(label); form.Controls.Add(panel);
            return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
        }
    }
}
}
