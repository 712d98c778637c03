/*
 * Checks that switching the interface language relabels text already on screen and is saved, and
 * that the language table has the expected shape. The UI tests start a main form from settings
 * with one camera and a chosen language code. They then change the selection in the settings
 * window's language list, or open notices, menus and the help window, and compare the visible
 * strings with the expected English or German wording. The table test reads the embedded
 * Languages.tsv directly. Each UI test sets I18n.Language back to "de" in a finally block, so
 * later tests that compare German text are not left in English when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// Builds saved settings that hold only the camera "Hof" and the given language code, so
        /// every test starts from the same camera list in a chosen language.
        /// </summary>
        static Settings OneCamera(string language)
        {
            var settings = Ui.Saved(new Camera { Name = "Hof", Url = "http://127.0.0.1:1/a.ts" });
            settings.Language = language;
            return settings;
        }

        /// <summary>
        /// The language list is identified by its content rather than by a field name: the combo
        /// box in the settings window whose items include "English".
        /// </summary>
        static PkComboBox LanguageList(MainForm form)
        {
            return Ui.Find<PkComboBox>(Ui.Get<Form>(form, "settingsWindow"), c => c.Items.Contains("English"));
        }

        [Fact]
        public void LanguageListTurnsToolbarCameraGroupAndEmptyTileIntoEnglishAndBack()
        {
            Ui.Run(() =>
            {
                try
                {
                    var form = Ui.Start(OneCamera("de"));
                    var choice = LanguageList(form);
                    // The button is matched through I18n.Original, its German source text. The
                    // same reference therefore still fits after its Text has turned English.
                    var full = Ui.Find<Button>(Ui.Get<FlowLayoutPanel>(form, "toolbar"), b => I18n.Original(b) == "Vollbild · F11");
                    var group = Ui.Get<TreeView>(form, "cameras");
                    var empty = Ui.Get<List<Tile>>(form, "tiles").First(t => t.Camera == null);
                    // The empty tile's header starts with its one-based number padded to two
                    // digits plus three spaces. For example, index 3 gives "04   ", so the
                    // expected header is built the same way.
                    string number = (empty.Index + 1).ToString("00") + "   ";

                    // The selection is set by the code's position in I18n.Codes. The assertions
                    // follow at once with no waiting, so the switch must relabel existing controls
                    // and store the code immediately.
                    choice.SelectedIndex = Array.IndexOf(I18n.Codes, "en");
                    Assert.Equal("Full screen · F11", full.Text);
                    Assert.Equal("Network / ONVIF (1)", group.Nodes[0].Text);
                    Assert.Equal(number + "Free tile · drag a camera here", empty.Header.Text);
                    Assert.Equal("Drag a camera here from the list", empty.Status.Text);
                    Assert.Equal("en", Store.Load().Language);

                    choice.SelectedIndex = Array.IndexOf(I18n.Codes, "de");
                    Assert.Equal("Vollbild · F11", full.Text);
                    Assert.Equal("Netzwerk / ONVIF (1)", group.Nodes[0].Text);
                    Assert.Equal(number + "Freies Feld · Kamera hierher ziehen", empty.Header.Text);
                    Assert.Equal("de", Store.Load().Language);
                }
                finally { I18n.Language = "de"; }
            });
        }

        [Fact]
        public void TableHasEightFilledCellsOnEveryLineAndNoRepeatedKey()
        {
            string[] lines;
            using (var stream = typeof(I18n).Assembly.GetManifestResourceStream("Languages.tsv"))
            using (var reader = new StreamReader(stream))
                lines = reader.ReadToEnd().TrimEnd('\n').Split('\n');
            Assert.True(lines.Length > 300);
            Assert.All(lines, line => Assert.True(line.Split('|').Length == 8 && line.Split('|').All(c => c.Trim() != ""), line));
            Assert.Empty(lines.Select(l => l.Split('|')[0]).GroupBy(k => k).Where(g => g.Count() > 1).Select(g => g.Key));
        }

        [Fact]
        public void StoredEnglishReachesNoticesMenusAndMessageWindows()
        {
            Ui.Run(() =>
            {
                try
                {
                    var form = Ui.Start(OneCamera("en"));
                    // Notice is given the German text and the footer must show the English one.
                    // The file name after the colon passes through unchanged.
                    form.Notice("Foto gespeichert: hof.png");
                    Assert.Equal("Photo saved: hof.png", Ui.Get<Label>(form, "footer").Text);

                    var menu = Ui.Get<List<Tile>>(form, "tiles")[0].Header.ContextMenuStrip;
                    // The tile menu is opened and closed before its item texts are compared, so
                    // the check covers the texts the menu carries after being shown.
                    menu.Show(form, 0, 0);
                    menu.Close();
                    Assert.Equal("Save photo", menu.Items[0].Text);
                    Assert.Equal("90° right", ((ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Rotate picture")).DropDownItems[0].Text);
                    Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text == "Detach window");

                    string title = null, text = null;
                    // The callback is handed over before Help is called and stores the message
                    // window's title and first label. Both are checked after the call returns.
                    Ui.Answer("OK", f => { title = f.Text; text = Ui.Find<Label>(f, l => true).Text; });
                    Ui.Call(form, "Help");
                    Assert.Equal("RalroLor · Help", title);
                    // Only the first and last line of the help text, split on '\n', are compared.
                    Assert.Equal("Assign camera views by drag and drop.", text.Split('\n')[0]);
                    Assert.Equal("F11: full screen. Esc: back.", text.Split('\n').Last());
                }
                finally { I18n.Language = "de"; }
            });
        }

        [Fact]
        public void FloatingWindowAndTileMenuMadeInEnglishTurnGermanWithTheList()
        {
            Ui.Run(() =>
            {
                try
                {
                    var form = Ui.Start(OneCamera("en"));
                    var tile = Ui.Get<List<Tile>>(form, "tiles")[0];
                    // The tile first gets "Hof" through a drop payload of "camera:" plus the
                    // camera id. It is then moved into its own window, and FindForm afterwards
                    // yields that window.
                    form.Drop(0, "camera:" + form.Config.Cameras[0].Id);
                    form.FloatTile(tile, null);
                    var window = tile.FindForm();
                    // German is chosen only after the floating window and the tile menu were made
                    // in English, so the assertions check that existing controls are relabelled.
                    LanguageList(form).SelectedIndex = Array.IndexOf(I18n.Codes, "de");

                    Assert.NotNull(Ui.Find<Button>(form, b => b.Text == "Zurück ins Raster"));
                    Assert.NotNull(Ui.Find<Label>(form, l => l.Text == "Hof\n\nKamera im eigenen Fenster"));
                    var menu = tile.Header.ContextMenuStrip;
                    menu.Show(form, 0, 0);
                    menu.Close();
                    Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text == "Immer im Vordergrund");
                    window.ContextMenuStrip.Show(window, 0, 0);
                    window.ContextMenuStrip.Close();
                    // The floating window's own menu must hold exactly these two items, in this
                    // order.
                    Assert.Equal(new[] { "Immer im Vordergrund", "Zurück ins Raster" }, window.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                }
                finally { I18n.Language = "de"; }
            });
        }
    }
}
