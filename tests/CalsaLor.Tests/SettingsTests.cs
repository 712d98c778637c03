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
    /// <summary>
    /// Each test runs its body through Ui.Run, so it gets its own Store.Folder and ends with every
    /// open form closed; the helpers at the bottom open settings pages, press buttons by their text
    /// and write media files with sidecars where the program itself would put them.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void SettingsWindowOpensOnFirstPageAndStoresBufferGpuAndWorkMode()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Saved());
                // A null page opens the window without choosing a page, so the next assertion
                // checks that it opens on its first page and shows that page alone.
                var window = Page(form, null);
                Assert.Equal(new[] { "Ansicht und Raster" }, Pages(window));
                // Choosing another page hides the first one; Pages counts only visible pages, so
                // exactly one is expected.
                Page(form, "GPU und Leistung");
                Assert.Equal(new[] { "GPU und Leistung" }, Pages(window));

                Ui.Find<ComboBox>(window, c => c.Items.Contains("1000 ms")).SelectedItem = "1000 ms";
                Ui.Find<CheckBox>(window, c => c.Text == "Übersicht automatisch optimieren").Checked = false;
                // Turning off the adaptive box leaves the priority at BelowNormal while the
                // work-mode box is still checked; clearing that box is expected to bring it back
                // to Normal.
                Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetCurrentProcess().PriorityClass);
                Ui.Find<CheckBox>(window, c => c.Text == "Arbeitsmodus").Checked = false;
                Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);

                // A copy of the tile list is taken before applying the GPU, because the check
                // after it needs the old tile objects.
                var before = Ui.Get<List<Tile>>(form, "tiles").ToArray();
                Ui.Get<ComboBox>(form, "gpu").SelectedItem = "Automatisch";
                Press(window, "GPU anwenden");
                var after = Ui.Get<List<Tile>>(form, "tiles");
                Assert.Equal(6, after.Count);
                // No old tile survives in the new list: applying the GPU rebuilds the whole
                // six-tile wall.
                Assert.DoesNotContain(after, before.Contains);
                var stored = Store.Load();
                Assert.Equal((1000, false, false, "Automatisch"), (stored.BufferMilliseconds, stored.AdaptiveQuality, stored.WorkMode, stored.Adapter));
            });
        }

        [Fact]
        public void CameraStorageStoresChosenPhotoFolderAndGoesBackToTheGeneralOne()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(WithMedia(new Camera { Name = "Hof" }));
                var camera = form.Config.Cameras[0];
                var own = Directory.CreateDirectory(Path.Combine(Store.Folder, "eigene Fotos")).FullName;
                // Answer runs its callback before pressing its button, so each nested Answer arms
                // the handler for the next modal window before the current click opens it: the
                // folder button, then the browser's OK after Choose sets the path, then the
                // dialog's Speichern.
                Ui.Answer("Ordner wählen", _ => Ui.Answer("OK", browser => { Choose(browser, own); Ui.Answer("Speichern"); }));
                form.CameraStorage(camera);
                // Only the photo folder was chosen, so the video folder stays empty.
                Assert.Equal((own, ""), (camera.PhotoDirectory, camera.VideoDirectory));
                Assert.Equal(own, Store.Load().Cameras[0].PhotoDirectory);
                // PathFor now places new photos inside the chosen folder; the "/" separator
                // matches the Unix paths these tests run on.
                Assert.StartsWith(own + "/", MediaFiles.PathFor(form.MediaFolder, camera, "Fotos", ".png"));

                string shown = null;
                // The inner callback reads the dialog's text box just before Speichern is pressed,
                // so shown holds what the dialog displays once the own folder is cleared.
                Ui.Answer("Allgemeinen verwenden", dialog => Ui.Answer("Speichern", _ => shown = Ui.Find<TextBox>(dialog, t => true).Text));
                form.CameraStorage(camera);
                Assert.Equal("", Store.Load().Cameras[0].PhotoDirectory);
                // The general folder is the media folder, then the camera name joined by an
                // underscore to the first eight characters of its Id, then the kind.
                var general = Path.Combine(form.MediaFolder, "Hof_" + camera.Id.Substring(0, 8), "Fotos");
                Assert.Equal("Standard: " + general, shown);
                Assert.Equal(general, MediaFiles.FolderFor(form.MediaFolder, camera, "Fotos"));
            });
        }

        [Fact]
        public void MediaFolderIsCreatedAndOpenedAndAnotherOneChosen()
        {
            Ui.Run(() =>
            {
                var opened = Opener();
                var form = Ui.Start(WithMedia());
                var media = form.MediaFolder;
                var window = Page(form, "Fotos und Videos");
                Assert.NotNull(Ui.Find<Label>(window, l => l.Text == media));
                Press(window, "Medienordner");
                Assert.True(Directory.Exists(media));
                // The opener writes each opened path followed by a newline, so the file must hold
                // exactly the media folder and one line break.
                Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened) == media + "\n", 10, "the opener");

                var other = Directory.CreateDirectory(Path.Combine(Store.Folder, "andere")).FullName;
                Ui.Answer("OK", browser => Choose(browser, other));
                Press(window, "Speicherort wählen");
                Assert.Equal(other, form.MediaFolder);
                Assert.Equal(other, Store.Load().MediaDirectory);
                // Both folders lie under Store.Folder, so this finds the path label whichever
                // folder it shows, and it must now show the new one.
                Assert.Equal(other, Ui.Find<Label>(window, l => l.Text.StartsWith(Store.Folder))?.Text);
            });
        }

        [Fact]
        public void MediaLibraryListsFiltersPreviewsMarksRecordingAndOpens()
        {
            Ui.Run(() =>
            {
                var opened = Opener();
                Camera hof = new Camera { Name = "Hof" }, tor = new Camera { Name = "Tor" };
                var form = Ui.Start(WithMedia(hof, tor));
                // The photo is one day old, the video two and the running recording today's and
                // not finalized, so newest first the running file is at the top.
                var photo = Media(form.MediaFolder, hof, "Fotos", 1);
                var video = Media(form.MediaFolder, tor, "Videos", 2);
                var running = Media(form.MediaFolder, tor, "Videos", 0, false);
                Ui.Get<System.Windows.Forms.Timer>(form, "timer").Stop(); // keeps CheckRecordings off the stand-in session
                // Marking the first tile as recording into the unfinished file is what the library
                // uses for its recording mark.
                Ui.Get<List<Tile>>(form, "tiles")[0].Recording = new RecordingSession { FilePath = running };
                var seen = new List<string>();
                // The callback drives the open library; Answer then presses its "Ordner öffnen",
                // which opens the folder of the video selected last, and the queued Close runs
                // afterwards from the message loop.
                Ui.Answer("Ordner öffnen", browser =>
                {
                    var list = Ui.Find<ListView>(browser, l => true);
                    Ui.Until(() => list.Items.Count == 3, 10, "the scan");
                    // The column header and the newest row stand below the top bar, not under it.
                    var top = Ui.Find<FlowLayoutPanel>(browser, p => p.Dock == DockStyle.Top);
                    var bar = top.RectangleToScreen(top.ClientRectangle);
                    Assert.Equal(running, ((MediaEntry)list.Items[0].Tag).Path);
                    // The list must begin at or below the bottom of the top bar, and the first
                    // row's screen rectangle must not overlap the bar.
                    Assert.True(list.PointToScreen(Point.Empty).Y >= bar.Bottom && !bar.IntersectsWith(list.RectangleToScreen(list.Items[0].Bounds)));
                    // A predicate that always returns false makes Find walk the whole tree, so
                    // this collects every ComboBox in tree order: the camera filter first, then
                    // the kind filter.
                    var filters = new List<ComboBox>(); Ui.Find<ComboBox>(browser, c => { filters.Add(c); return false; });
                    // Filtering to Hof leaves only the photo, whose second column holds the camera
                    // name.
                    filters[0].SelectedItem = filters[0].Items.Cast<object>().Single(i => i is Camera c && c.Id == hof.Id);
                    seen.Add(string.Join(",", list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text)));
                    // Index 0 of each filter shows everything; with the kind set to Videos two
                    // files remain, the finished video and the running one.
                    filters[0].SelectedIndex = 0; filters[1].SelectedItem = "Videos";
                    seen.Add(list.Items.Count.ToString());
                    // Searching for "Hof" again leaves only the photo, and its fourth column holds
                    // its file name.
                    filters[1].SelectedIndex = 0; Search(browser).Text = "Hof";
                    seen.Add(string.Join(",", list.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text)));
                    var preview = Ui.Find<PictureBox>(browser, p => true);
                    list.Items[0].Selected = true;
                    Ui.Until(() => preview.Image != null, 10, "the photo preview");
                    Search(browser).Text = "";
                    list.Items.Cast<ListViewItem>().Single(i => ((MediaEntry)i.Tag).Path == running).Selected = true;
                    Ui.Until(() => Ui.Find<Label>(browser, l => l.Text.EndsWith("Aufnahme läuft noch.")) != null, 10, "the recording mark");
                    list.Items.Cast<ListViewItem>().Single(i => ((MediaEntry)i.Tag).Path == video).Selected = true;
                    Ui.Find<Button>(browser, b => b.Text == "Datei öffnen").PerformClick();
                    // BeginInvoke defers the close until this handler returns, so the folder
                    // button Answer presses afterwards still reaches the open window.
                    browser.BeginInvoke((Action)browser.Close);
                });
                Ui.Call(form, "OpenMediaLibrary");
                Assert.Equal(new[] { "Hof", "2", Path.GetFileName(photo) }, seen);
                Ui.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, 10, "the opener");
                // The two lines arrive in either order; sorted by length, longest first, the
                // video's full path comes before its folder.
                Assert.Equal(new[] { video, Path.GetDirectoryName(video) }, File.ReadAllLines(opened).OrderBy(l => l.Length).Reverse());
            });
        }

        [Fact]
        public void ClosingTheMediaLibraryDuringAVideoPreviewLeavesTheProgramRunning()
        {
            Ui.Run(() =>
            {
                var tor = new Camera { Name = "Tor" };
                var form = Ui.Start(WithMedia(tor));
                var clip = MediaFiles.PathFor(form.MediaFolder, tor, "Videos", ".mp4");
                // ffmpeg writes a real two-second 320×180 H.264 clip so that the preview has
                // pictures to show.
                Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc2=size=320x180:rate=10 -t 2 -c:v libx264 -y \"" + clip + "\"") { UseShellExecute = false }).WaitForExit();
                MediaLibrary.Register(clip, tor, "Videos", DateTime.UtcNow);
                // The library is opened ten times, and each time InDialog closes it while the
                // preview is playing.
                for (int i = 0; i < 10; i++)
                    Ui.InDialog<MediaBrowser>(() => Ui.Call(form, "OpenMediaLibrary"), browser =>
                    {
                        var list = Ui.Find<ListView>(browser, l => true);
                        Ui.Until(() => list.Items.Count == 1, 10, "the scan");
                        list.Items[0].Selected = true;
                        Ui.Until(() => Ui.Get<Player>(browser, "player")?.HasPicture == true, 10, "the video preview");
                    });
                Assert.True(form.Visible);
            });
        }

        [Fact]
        public void StorageLimitPreviewsAppliesCleansAndRunsEveryMinute()
        {
            Ui.Run(() =>
            {
                var hof = new Camera { Name = "Hof" };
                var form = Ui.Start(WithMedia(hof));
                // Three files are forty days old and one is a day old; the last old video is grown
                // after registration, so it no longer matches its sidecar.
                var oldVideo = Media(form.MediaFolder, hof, "Videos", 40);
                var oldPhoto = Media(form.MediaFolder, hof, "Fotos", 40);
                var newVideo = Media(form.MediaFolder, hof, "Videos", 1);
                var changed = Media(form.MediaFolder, hof, "Videos", 40);
                Grow(changed);
                var window = Page(form, "Fotos und Videos");

                string preview = null;
                Ui.Answer("OK", box => preview = Ui.Find<Label>(box, l => true).Text);
                Press(window, "Bereinigung prüfen");
                Ui.Until(() => preview != null, 10, "the preview");
                // With the default thirty days and photos left out, only the old video is due; the
                // grown video is counted as protected, and the new one is too young.
                Assert.StartsWith("Würde bereinigen: 1 Dateien", preview);
                Assert.Contains("Geschützte Dateien: 1", preview);
                // The preview deletes nothing.
                Assert.True(File.Exists(oldVideo));

                Ui.Find<CheckBox>(window, c => c.Text == "Automatische Bereinigung aktivieren").Checked = true;
                Ui.Answer("Ja");
                Press(window, "Regeln übernehmen");
                Ui.Until(() => Store.Load().Retention.Enabled, 10, "the stored rules");
                Assert.Equal((30, false), (Store.Load().Retention.Days, Store.Load().Retention.IncludePhotos));

                var timer = Ui.Get<System.Windows.Forms.Timer>(form, "retentionTimer");
                // The clean-up timer fires every 60 000 ms and runs once the rules are enabled.
                Assert.Equal((60000, true), (timer.Interval, timer.Enabled));
                // Calling OnTick directly runs one automatic pass without waiting a minute.
                Ui.Call(timer, "OnTick", EventArgs.Empty);
                var footer = Ui.Get<Label>(form, "footer");
                Ui.Until(() => footer.Text.StartsWith("Bereinigt: 1 Dateien"), 10, "the automatic run");
                // Clean-up removes the file together with its .pkmedia sidecar.
                Assert.False(File.Exists(oldVideo) || File.Exists(oldVideo + ".pkmedia"));

                Ui.Find<CheckBox>(window, c => c.Text == "Auch Fotos einbeziehen").Checked = true;
                string asked = null;
                Ui.Answer("Ja", box => asked = Ui.Find<Label>(box, l => true).Text);
                // Clearing the footer first makes the wait below see a new result instead of the
                // one left by the automatic run.
                form.Notice("");
                Press(window, "Jetzt bereinigen");
                Ui.Until(() => footer.Text.StartsWith("Bereinigt: 1 Dateien"), 10, "the clean-up");
                Assert.StartsWith("Diese App-Dateien dauerhaft löschen?\n1 Dateien", asked);
                // Only the old photo goes; the one-day video is too young, and the grown video
                // stays protected.
                Assert.Equal((false, true, true), (File.Exists(oldPhoto), File.Exists(newVideo), File.Exists(changed)));
            });
        }

        [Fact]
        public void SavedViewIsSavedChosenRefusedWhileRecordingRenamedAndDeleted()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Hof" }));
                var selector = Ui.Get<ComboBox>(form, "viewSelector");
                var window = Page(form, "Ansicht und Raster");
                Ui.Answer("Speichern", ask => Ui.Find<TextBox>(ask, t => true).Text = "Eingang");
                Press(window, "Ansicht speichern");
                var view = Assert.Single(form.Config.Views);
                // A new view takes the current grid of six columns and is selected at once.
                Assert.Equal(("Eingang", 6), (view.Name, view.Columns));
                Assert.Same(view, selector.SelectedItem);

                Ui.Get<NumericUpDown>(form, "columns").Value = 4;
                Press(window, "Raster anwenden");
                // Changing the grid away from the view's grid moves the selector back to "Aktuelle
                // Ansicht".
                Assert.Equal(0, selector.SelectedIndex);
                Assert.Equal("Aktuelle Ansicht", selector.SelectedItem);

                var tile = Ui.Get<List<Tile>>(form, "tiles")[0];
                tile.Recording = new RecordingSession();
                // While a tile records, choosing the view is refused: the selector returns to
                // index 0 and the grid keeps four columns; the recording is cleared before the
                // checks so that the next choice can go through.
                selector.SelectedIndex = 1;
                tile.Recording = null;
                Assert.Equal((4, 0), (form.Config.Columns, selector.SelectedIndex));
                Assert.Equal("Bitte Aufnahmen oder Fotoaufnahme vor dem Ansichtswechsel beenden.", Ui.Get<Label>(form, "footer").Text);

                selector.SelectedIndex = 1;
                // Choosing the view applies its six columns to the settings and to the column box,
                // and records its Id as the active view.
                Assert.Equal((6, 6m, view.Id), (form.Config.Columns, Ui.Get<NumericUpDown>(form, "columns").Value, form.Config.ActiveViewId));

                Ui.Answer("Speichern", ask => Ui.Find<TextBox>(ask, t => true).Text = "Hof");
                Press(window, "Ansicht umbenennen");
                Assert.Equal("Hof", Store.Load().Views.Single().Name);

                Ui.Answer("Ja");
                Press(window, "Ansicht löschen");
                Assert.Empty(Store.Load().Views);
                // Deleting the only view leaves just "Aktuelle Ansicht" in the selector.
                Assert.Equal(new object[] { "Aktuelle Ansicht" }, selector.Items.Cast<object>());
            });
        }

        [Fact]
        public void RetentionDeletesOnlyUnchangedFinishedFilesOfThisUserAndOldestFirst()
        {
            Ui.Run(() =>
            {
                var media = Path.Combine(Store.Folder, "media");
                var hof = new Camera { Name = "Hof" };
                var good = Media(media, hof, "Videos", 40);
                var unfinished = Media(media, hof, "Videos", 40, false);
                var changed = Media(media, hof, "Videos", 40); Grow(changed);
                var recording = Media(media, hof, "Videos", 40);
                var stranger = Media(media, hof, "Videos", 40);
                // The sidecar's user SID is replaced by a different one, so this file no longer
                // belongs to the current user.
                File.WriteAllText(stranger + ".pkmedia", File.ReadAllText(stranger + ".pkmedia").Replace(ProfileMigration.UserSid, "S-1-5-21-1-2-3-1001"));
                var unowned = Path.Combine(media, "fremd_" + hof.Id.Substring(0, 8) + ".mp4");
                // This file has no sidecar and is forty days old.
                File.WriteAllBytes(unowned, new byte[1024]); File.SetLastWriteTimeUtc(unowned, DateTime.UtcNow.AddDays(-40));
                var policy = new RetentionPolicy { Enabled = true, Days = 30, MaxGB = 0 };
                // The set holds the path being recorded; with thirty days, only the finished,
                // unchanged file of this user is deleted, and of the five files kept, three are
                // reported as protected.
                var report = StorageRetention.Run(new[] { media }, new[] { hof }, policy, new HashSet<string> { recording }, false, DateTime.UtcNow);
                Assert.Equal((1, 3), (report.Files, report.Protected));
                Assert.False(File.Exists(good) || File.Exists(good + ".pkmedia"));
                Assert.All(new[] { unfinished, changed, recording, stranger, unowned }, f => Assert.True(File.Exists(f), f));

                var other = Path.Combine(Store.Folder, "other");
                var older = Media(other, hof, "Videos", 3);
                var newer = Media(other, hof, "Videos", 2);
                // 1024 / 1073741824 GB is exactly 1024 bytes; the two files hold 2048 bytes
                // together, so deleting the older one brings the total down to 1024, the newer one
                // stays and the limit is no longer exceeded.
                policy = new RetentionPolicy { Enabled = true, Days = 0, MaxGB = 1024m / 1073741824m };
                report = StorageRetention.Run(new[] { other }, new[] { hof }, policy, null, false, DateTime.UtcNow);
                Assert.Equal((false, true, false), (File.Exists(older), File.Exists(newer), report.LimitExceeded));
            });
        }

        [Fact]
        public void ScanNamesTheCameraBySidecarThenIdInPathThenOwnFolderOnce()
        {
            Ui.Run(() =>
            {
                var media = Path.Combine(Store.Folder, "media");
                // tor names its folder without a trailing separator and tor2 with one; gone is not
                // in the camera list passed to the scan.
                Camera hof = new Camera { Name = "Hof" }, tor = new Camera { Name = "Tor", PhotoDirectory = Path.Combine(media, "Tor") },
                    tor2 = new Camera { Name = "Tor 2", PhotoDirectory = Path.Combine(media, "Tor2") + Path.DirectorySeparatorChar }, gone = new Camera { Name = "Alt" };
                var cameras = new[] { hof, tor, tor2 };
                // Unregistered, so only the camera Id in its path can name it Hof.
                var byPath = Media(media, hof, "Fotos", 1, register: false);
                // A photo right in Tor 2's folder, which its camera names with a trailing separator.
                var inTor2 = Path.Combine(media, "Tor2", "foto.png"); File.Move(Media(media, tor2, "Fotos", 1, register: false), inTor2);
                var sidecar = Media(media, hof, "Fotos", 2, register: false);
                // The file sits in Hof's place but is registered for Tor, so its sidecar must win
                // over the path.
                MediaLibrary.Register(sidecar, tor, "Fotos", DateTime.UtcNow);
                var removed = Media(media, gone, "Videos", 1);
                var loose = Path.Combine(media, "x.mkv"); File.WriteAllBytes(loose, new byte[1]);
                // The text file is not media and stays out of the scan, and no file may be listed
                // twice, so five entries remain.
                File.WriteAllText(Path.Combine(media, "notiz.txt"), "");
                var entries = MediaLibrary.Scan(MediaLibrary.Roots(media, cameras), cameras, null, CancellationToken.None);
                Assert.Equal(5, entries.Count);
                string Name(string path) => entries.Single(e => e.Path == path).CameraName;
                Assert.Equal(new[] { "Hof", "Tor 2", "Tor", "Alt", "Nicht zugeordnet" }, new[] { byPath, inTor2, sidecar, removed, loose }.Select(Name));
                // A camera no longer in the list still keeps the name and Id stored in its
                // sidecar.
                Assert.Equal(gone.Id, entries.Single(e => e.Path == removed).CameraId);
                Assert.True(entries.Single(e => e.Path == sidecar).Owned);
            });
        }

        /// <summary>Shows the settings window through the gear button, on the given page.</summary>
        static Form Page(MainForm form, string page)
        {
            // The window lives in a field and is reused; the gear is clicked only while it is
            // hidden.
            var window = Ui.Get<Form>(form, "settingsWindow");
            if (!window.Visible) Ui.Find<SettingsGearButton>(form, g => true).PerformClick();
            Ui.Until(() => window.Visible, 5, "the settings window");
            if (page != null) Ui.Find<SettingsNavButton>(window, n => n.Text == page).PerformClick();
            return window;
        }

        static string[] Pages(Form window)
        {
            var shown = new List<string>();
            // Pages are panels tagged "SettingsPage" whose title is the first child of their first
            // child; the predicate returns false so that every panel is visited.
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
            // The opener finds its output file through this variable, which processes started
            // afterwards inherit.
            Environment.SetEnvironmentVariable("CALSALOR_OPENED", file);
            return file;
        }

        /// <summary>Picks a folder in Mono's FolderBrowserDialog, whose form holds the dialog in its tree.</summary>
        static void Choose(Form browser, string folder)
        {
            var tree = Ui.Find<TreeView>(browser, t => true);
            // Mono's TreeView keeps its owning dialog in the private field parentDialog; setting
            // SelectedPath there is what OK then returns.
            var dialog = (FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree);
            dialog.SelectedPath = folder;
        }

        /// <summary>A photo or video where the program puts it, written daysOld days ago, with its sidecar.</summary>
        static string Media(string root, Camera camera, string kind, int daysOld, bool finalized = true, bool register = true)
        {
            var path = MediaFiles.PathFor(root, camera, kind, kind == "Fotos" ? ".png" : ".mp4");
            // Photos are real 16×16 PNG files so that previews can decode them; videos are 1024
            // zero bytes.
            if (kind == "Fotos") using (var image = new Bitmap(16, 16)) image.Save(path, ImageFormat.Png);
            else File.WriteAllBytes(path, new byte[1024]);
            var time = DateTime.UtcNow.AddDays(-daysOld);
            // The time is set before registering, so the sidecar records the same time that the
            // file carries.
            File.SetLastWriteTimeUtc(path, time);
            if (register) MediaLibrary.Register(path, camera, kind, time, finalized);
            return path;
        }

        /// <summary>Changes a registered file after registration, keeping its old time.</summary>
        static void Grow(string path)
        {
            var time = File.GetLastWriteTimeUtc(path);
            File.AppendAllText(path, "x");
            // Appending one byte changes the size while the restored time hides the change, so
            // only a comparison with the sidecar can notice it.
            File.SetLastWriteTimeUtc(path, time);
        }
    }
}
