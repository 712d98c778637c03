// The settings window and the media jobs: per-camera folders, the media folder, the media library,
// the storage limit, saved views, and the window's pages with buffer, GPU and work mode.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsWindowOpensOnFirstPageAndStoresBufferGpuAndWorkMode()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Saved());
                var window = Page(form, null);
                Assert.Equal(new[] { "Ansicht und Raster" }, Pages(window));
                Page(form, "GPU und Leistung");
                Assert.Equal(new[] { "GPU und Leistung" }, Pages(window));

                Ui.Find<ComboBox>(window, c => c.Items.Contains("1000 ms")).SelectedItem = "1000 ms";
                Ui.Find<CheckBox>(window, c => c.Text == "Übersicht automatisch optimieren").Checked = false;
                Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetCurrentProcess().PriorityClass);
                Ui.Find<CheckBox>(window, c => c.Text == "Arbeitsmodus").Checked = false;
                Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);

                var before = Ui.Get<List<Tile>>(form, "tiles").ToArray();
                Ui.Get<ComboBox>(form, "gpu").SelectedItem = "Automatisch";
                Press(window, "GPU anwenden");
                var after = Ui.Get<List<Tile>>(form, "tiles");
                Assert.Equal(6, after.Count);
                Assert.DoesNotContain(after, before.Contains);
                var stored = Store.Load();
                Assert.Equal((1000, false, false, "Automatisch"), (stored.BufferMilliseconds, stored.AdaptiveQuality, stored.WorkMode, stored.Adapter));
            });
        }

        /// <summary>Shows the settings window through the gear button, on the given page.</summary>
        static Form Page(MainForm form, string page)
        {
            var window = Ui.Get<Form>(form, "settingsWindow");
            if (!window.Visible) Ui.Find<SettingsGearButton>(form, g => true).PerformClick();
            Ui.Until(() => window.Visible, 5, "the settings window");
            if (page != null) Ui.Find<SettingsNavButton>(window, n => n.Text == page).PerformClick();
            return window;
        }

        static string[] Pages(Form window)
        {
            var shown = new List<string>();
            Ui.Find<Panel>(window, p => { if ("SettingsPage".Equals(p.Tag) && p.Visible) shown.Add(p.Controls[0].Controls[0].Text); return false; });
            return shown.ToArray();
        }

        static TextBox Search(Form browser) { return Ui.Find<TextBox>(browser, t => t.AccessibleName == "Medien durchsuchen"); }

        static void Press(Control root, string text) { Ui.Find<Button>(root, b => b.Text == text).PerformClick(); }

        static Settings WithMedia(params Camera[] cameras)
        {
            var settings = Ui.Saved(cameras);
            settings.MediaDirectory = Path.Combine(Store.Folder, "media");
            return settings;
        }

        /// <summary>The file the xdg-open stand-in writes what it opens to, fresh for this test.</summary>
        static string Opener()
        {
            var file = Path.Combine(Store.Folder, "opened");
            Environment.SetEnvironmentVariable("CALSALOR_OPENED", file);
            return file;
        }

        /// <summary>Picks a folder in Mono's FolderBrowserDialog, whose form holds the dialog in its tree.</summary>
        static void Choose(Form browser, string folder)
        {
            var tree = Ui.Find<TreeView>(browser, t => true);
            var dialog = (FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree);
            dialog.SelectedPath = folder;
        }

        /// <summary>A photo or video where the program puts it, written daysOld days ago, with its sidecar.</summary>
        static string Media(string root, Camera camera, string kind, int daysOld, bool finalized = true, bool register = true)
        {
            var path = MediaFiles.PathFor(root, camera, kind, kind == "Fotos" ? ".png" : ".mp4");
            if (kind == "Fotos") using (var image = new Bitmap(16, 16)) image.Save(path, ImageFormat.Png);
            else File.WriteAllBytes(path, new byte[1024]);
            var time = DateTime.UtcNow.AddDays(-daysOld);
            File.SetLastWriteTimeUtc(path, time);
            if (register) MediaLibrary.Register(path, camera, kind, time, finalized);
            return path;
        }

        /// <summary>Changes a registered file after registration, keeping its old time.</summary>
        static void Grow(string path)
        {
            var time = File.GetLastWriteTimeUtc(path);
            File.AppendAllText(path, "x");
            File.SetLastWriteTimeUtc(path, time);
        }
    }
}
