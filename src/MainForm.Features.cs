/*
 * Adds the main form's settings panels and runtime behaviour: adaptive stream quality,
 * full-resolution photos, the licence badge, saved grid views, the media library, storage cleanup,
 * the GPU wall wrappers, window-position persistence, recording metrics and floating tiles. All of
 * these read and write the shared Config object, and nearly every change calls Save right
 * afterwards. The Init methods hook the form's lifecycle events. Timers start on Shown, are
 * stopped on FormClosing and are disposed on FormClosed, so no periodic work runs before the
 * window appears or after it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The Checked value comes from Config before the CheckedChanged handler is attached, so
        /// building the panel does not trigger a save or re-apply profiles.
        /// </summary>
        private void AddQualitySettings(FlowLayoutPanel parent)
        {
            var enabled = new PkCheckBox { Text = "Übersicht automatisch optimieren", Checked = Config.AdaptiveQuality, AutoSize = true, Margin = new Padding(0, 18, 0, 10) };
            parent.Controls.Add(enabled);
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            // Passes force = true so every camera's profile is refreshed, not only the ones
            // RefreshQualityProfiles would skip when not forced.
            var refreshProfiles = Theme.Button("Streamprofile aktualisieren", async delegate { await RefreshQualityProfiles(true); });
            ModernAction(refreshProfiles);
            actions.Controls.Add(refreshProfiles);
            parent.Controls.Add(actions);
            // Toggling stores the flag and saves first, then re-applies profiles to every tile so
            // the grid follows the new setting at once.
            enabled.CheckedChanged += async delegate
            {
                Config.AdaptiveQuality = enabled.Checked;
                Save();
                await ApplyQualityToTiles();
            };
        }

        /// <summary>
        /// The frame counts as full resolution only when the player reports a loaded file, a
        /// picture, and decoded width and height strings equal to the camera's FullWidth and
        /// FullHeight. A FullWidth of 1920 needs Get("video-params/w") to return exactly "1920". A
        /// FullWidth or FullHeight of zero or less skips that check.
        /// </summary>
        private static bool FullPhotoReady(Player player, Camera camera)
        {
            if (!player.FileLoaded || !player.HasPicture) return false;
            return (camera.FullWidth <= 0 || player.Get("video-params/w") == camera.FullWidth.ToString()) &&
                (camera.FullHeight <= 0 || player.Get("video-params/h") == camera.FullHeight.ToString());
        }

        /// <summary>
        /// When the player renders through the render API, the GPU wall's frame for the tile must
        /// also match the full size, because the photo is taken from that output. Otherwise the
        /// decoded size alone decides.
        /// </summary>
        private bool PhotoFrameReady(Tile tile, Player player, Camera camera)
        {
            if (!FullPhotoReady(player, camera)) return false;
            if (!player.RenderApiOutput) return true;
            var frame = this.GpuFrameSize(tile);
            return (camera.FullWidth <= 0 || frame.Width == camera.FullWidth) && (camera.FullHeight <= 0 || frame.Height == camera.FullHeight);
        }

        /// <summary>
        /// The badge opens the licence dialog when clicked. UpdateLicenseBadge runs immediately, so
        /// before pkLicense is available the badge shows its checking text. The tooltip is disposed
        /// when the form closes.
        /// </summary>
        private void InitLicenseBadge()
        {
            this.licenseBadge = Theme.Button("Lizenz wird geprüft …", (object s, EventArgs e) => this.ShowLicense());
            this.licenseBadge.MinimumSize = new Size(150, 34);
            this.licenseBadge.Padding = new Padding(10, 0, 10, 0);
            this.licenseBadge.Cursor = Cursors.Hand;
            this.licenseBadge.Font = new Font("Segoe UI Semibold", 9F);
            this.licenseBadgeTip = new ToolTip { InitialDelay = 350, AutoPopDelay = 10000 };
            this.toolbar.Controls.Add(this.licenseBadge);
            this.UpdateLicenseBadge();
            this.FormClosed += (s, e) => this.licenseBadgeTip.Dispose();
        }

        /// <summary>
        /// Does nothing until InitLicenseBadge has created the badge. The checks run in a fixed
        /// order: a missing licence, then deactivated, then no activation, then inactive, then
        /// demo, otherwise the full version. Earlier states win, so a deactivated device shows that
        /// text even if other flags are set.
        /// </summary>
        private void UpdateLicenseBadge()
        {
            if (this.licenseBadge == null) return;
            string text;
            if (this.pkLicense == null) text = "Lizenz wird geprüft …";
            else if (this.pkLicense.Deactivated) text = "Gerät abgemeldet · 6 Kameras";
            else if (!this.pkLicense.HasActivation) text = "Nicht aktiviert · 6 Kameras";
            else if (!this.pkLicense.Active) text = "Freigabe abgelaufen · 6 Kameras";
            else if (this.pkLicense.IsDemoLicense) text = "Demo · maximal 6 Kameras";
            else text = "Vollversion aktiv";
            this.licenseBadge.Text = I18n.T(text);
            // Full means the same conditions as the final branch above. Every other state,
            // including the checking state, gets the dark red background and the accent border.
            bool full = this.pkLicense != null && this.pkLicense.Active && !this.pkLicense.IsDemoLicense;
            this.licenseBadge.BackColor = full ? Theme.Card : Color.FromArgb(60, 28, 31);
            this.licenseBadge.ForeColor = Theme.Text;
            this.licenseBadge.FlatAppearance.BorderColor = full ? Color.FromArgb(80, 80, 86) : Theme.Accent;
            this.licenseBadgeTip.SetToolTip(this.licenseBadge, I18n.T("Lizenzstatus anzeigen und Aktivierung verwalten"));
        }

        /// <summary>
        /// Index 0 holds a plain string for the current unsaved layout, so the `as SavedView` cast
        /// gives null there and nothing is applied. The populatingViews guard ignores index changes
        /// made while SyncViewSelection refills the list. If ApplySavedView refuses, for example
        /// while recording, the selector is reset to match the real state.
        /// </summary>
        private void InitSavedViews()
        {
            this.viewSelector = new PkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Margin = new Padding(8, 9, 4, 0) };
            this.toolbar.Controls.Add(this.viewSelector);
            this.viewSelector.SelectedIndexChanged += (s, e) =>
            {
                if (this.populatingViews) return;
                var view = this.viewSelector.SelectedItem as SavedView;
                if (view != null && !this.ApplySavedView(view.Id)) this.SyncViewSelection();
            };
            this.SyncViewSelection();
        }

        private void AddSavedViewSettings(FlowLayoutPanel parent)
        {
            parent.Controls.Add(new Label
            {
                Text = "Gespeicherte Ansichten",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11),
                Margin = new Padding(0, 20, 0, 10)
            });
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            foreach (var button in new[]
            {
                Theme.Button("Ansicht speichern", (s, e) => this.SaveViewPrompt()),
                Theme.Button("Ansicht umbenennen", (s, e) => this.RenameViewPrompt()),
                Theme.Button("Ansicht löschen", (s, e) => this.DeleteViewPrompt())
            })
            {
                ModernAction(button);
                actions.Controls.Add(button);
            }
            parent.Controls.Add(actions);
            parent.Controls.Add(new Label
            {
                Text = "Gespeicherte Raster und Kamerazuordnungen wechselst du oben über die Ansichtsauswahl.",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(0, 2, 0, 8)
            });
        }

        /// <summary>
        /// Two views are equal only if columns, rows and the slot sequence match in order. The same
        /// grid with two cameras swapped is not the same view.
        /// </summary>
        private static bool SameView(SavedView view, Settings config)
        {
            return view.Columns == config.Columns && view.Rows == config.Rows && view.Slots.SequenceEqual(config.Slots);
        }

        /// <summary>
        /// Clears ActiveViewId when the grid has drifted from the active saved view, so the
        /// selector then shows the current-layout entry. The list is refilled inside try/finally so
        /// populatingViews is reset even if filling fails.
        /// </summary>
        private void SyncViewSelection()
        {
            if (this.viewSelector == null) return;
            var active = this.Config.Views.FirstOrDefault(v => v.Id == this.Config.ActiveViewId);
            if (active != null && !SameView(active, this.Config)) this.Config.ActiveViewId = "";
            this.populatingViews = true;
            try
            {
                this.viewSelector.Items.Clear();
                this.viewSelector.Items.Add(I18n.T("Aktuelle Ansicht"));
                foreach (var view in this.Config.Views) this.viewSelector.Items.Add(view);
                // When no view matches, SelectedItem receives null and the index becomes -1, so
                // the next line falls back to the current-layout entry.
                this.viewSelector.SelectedItem = this.Config.Views.FirstOrDefault(v => v.Id == this.Config.ActiveViewId);
                if (this.viewSelector.SelectedIndex < 0) this.viewSelector.SelectedIndex = 0;
            }
            finally { this.populatingViews = false; }
        }

        /// <summary>
        /// Trims the name and throws ArgumentException for a name that is empty or longer than 64
        /// characters. A view whose name matches case-insensitively in the current culture is
        /// overwritten in place and keeps its Id. Slots are copied with ToList so later grid edits
        /// do not change the stored view.
        /// </summary>
        public SavedView SaveView(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Length > 64) throw new ArgumentException("Name der Ansicht fehlt.");
            var view = this.Config.Views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (view == null)
            {
                view = new SavedView { Name = name };
                this.Config.Views.Add(view);
            }
            view.Columns = this.Config.Columns;
            view.Rows = this.Config.Rows;
            view.Slots = this.Config.Slots.ToList();
            this.Config.ActiveViewId = view.Id;
            this.Save();
            this.SyncViewSelection();
            return view;
        }

        /// <summary>
        /// Returns false for an unknown id, and refuses with a notice while any tile is recording
        /// or busy with media. Columns and rows are clamped to 1..12 before Normalize runs. The
        /// numeric controls are updated to match, then the grid is rebuilt, saved and the selector
        /// resynced. If Normalize alters the layout, SyncViewSelection will no longer find a match
        /// and clears the active id again.
        /// </summary>
        public bool ApplySavedView(string id)
        {
            var saved = this.Config.Views.FirstOrDefault(v => v.Id == id);
            if (saved == null) return false;
            if (this.tiles.Any(t => t.Recording != null || t.MediaBusy))
            {
                this.Notice("Bitte Aufnahmen oder Fotoaufnahme vor dem Ansichtswechsel beenden.");
                return false;
            }
            this.Config.Columns = Math.Max(1, Math.Min(12, saved.Columns));
            this.Config.Rows = Math.Max(1, Math.Min(12, saved.Rows));
            // Slots that name cameras no longer in Config.Cameras become empty. With cameras {a},
            // the slots ["a","x"] become ["a",""].
            this.Config.Slots = saved.Slots.Select(slot => this.Config.Cameras.Any(c => c.Id == slot) ? slot : "").ToList();
            this.Config.Normalize();
            this.Config.ActiveViewId = saved.Id;
            this.columns.Value = this.Config.Columns;
            this.rows.Value = this.Config.Rows;
            this.Build(); this.Save(); this.SyncViewSelection();
            return true;
        }

        /// <summary>
        /// A blank answer cancels. An existing name, matched case-insensitively, is replaced only
        /// after the user confirms with Yes, because SaveView overwrites such a view in place.
        /// </summary>
        private void SaveViewPrompt()
        {
            var name = UiInput.Ask(this.settingsWindow, "Ansicht speichern", "Name für dieses Raster und die Kamerazuordnung", "")?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            if (this.Config.Views.Any(v => string.Equals(v.Name, name, StringComparison.CurrentCultureIgnoreCase)) &&
                UiMessage.Show(this.settingsWindow, "Eine Ansicht mit diesem Namen existiert bereits. Ersetzen?", "Ansicht speichern", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            this.SaveView(name);
            this.Notice("Ansicht gespeichert: " + name);
        }

        /// <summary>
        /// Rename and delete act on the view currently selected in the toolbar. If the current
        /// layout is unsaved or has drifted, this returns null and shows a notice.
        /// </summary>
        private SavedView ChooseSavedView()
        {
            var selected = this.Config.Views.FirstOrDefault(v => v.Id == this.Config.ActiveViewId);
            if (selected == null) this.Notice("Bitte zuerst oben eine gespeicherte Ansicht auswählen.");
            return selected;
        }

        /// <summary>
        /// Another view may not already use the new name, but the same view may keep its name or
        /// change only its letter case.
        /// </summary>
        private void RenameViewPrompt()
        {
            var view = this.ChooseSavedView(); if (view == null) return;
            var name = UiInput.Ask(this.settingsWindow, "Ansicht umbenennen", "Neuer Name", view.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            if (this.Config.Views.Any(v => v.Id != view.Id && string.Equals(v.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                this.Notice("Dieser Ansichtsname ist bereits vergeben.");
                return;
            }
            view.Name = name; this.Save(); this.SyncViewSelection();
        }

        /// <summary>
        /// Removing a view also clears ActiveViewId, so the selector falls back to the
        /// current-layout entry.
        /// </summary>
        private void DeleteViewPrompt()
        {
            var view = this.ChooseSavedView(); if (view == null) return;
            if (UiMessage.Show(this.settingsWindow, "Diese gespeicherte Ansicht löschen? Kameras und Aufnahmen bleiben erhalten.", "Ansicht löschen", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            this.Config.Views.Remove(view);
            this.Config.ActiveViewId = "";
            this.Save(); this.SyncViewSelection();
        }

        /// <summary>
        /// True while the licence is unknown or inactive. An active demo licence does not need the
        /// watermark.
        /// </summary>
        public bool OutageNeedsWatermark { get { return this.pkLicense == null || !this.pkLicense.Active; } }

        /// <summary>
        /// Caches the last frame of one tile per call, cycling round-robin. While the main window
        /// is minimized, only floating tiles that are visible are considered. The modulo keeps the
        /// cursor valid when the list shrinks: a cursor of 5 with 3 tiles becomes 2, then
        /// increments to 3, which wraps to 0 on the next call.
        /// </summary>
        private void CacheOneLiveFrame()
        {
            if (this.paused || this.suspended || this.tiles.Count == 0) return;
            var source = this.WindowState == FormWindowState.Minimized ? this.tiles.FindAll(t => IsFloatingVisible(t)) : this.tiles;
            if (source.Count == 0) return;
            this.frameCacheCursor %= source.Count;
            var tile = source[this.frameCacheCursor++];
            // A disposed tile still uses up its turn, because the cursor was already advanced.
            if (!tile.IsDisposed) tile.CacheLastFrame();
        }

        /// <summary>
        /// Opens the browser as a modal dialog and disposes it afterwards. It receives a callback
        /// rather than a fixed set, so each call returns the recording file paths active at that
        /// moment, compared case-insensitively.
        /// </summary>
        private void OpenMediaLibrary()
        {
            var roots = MediaLibrary.Roots(this.MediaFolder, this.Config.Cameras);
            using (var browser = new MediaBrowser(
                roots, this.Config.Cameras.ToArray(), this.Config.Adapter,
                () => new HashSet<string>(this.tiles.Where(t => t.Recording != null).Select(t => t.Recording.FilePath), StringComparer.OrdinalIgnoreCase)))
                browser.ShowDialog(this);
        }

        private void AddMediaLibrarySettings(FlowLayoutPanel parent)
        {
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            var open = Theme.Button("Medienübersicht öffnen", (s, e) => this.OpenMediaLibrary());
            ModernAction(open); actions.Controls.Add(open);
            parent.Controls.Add(actions);
        }

        /// <summary>
        /// Every 60 seconds the saved policy is run for real (dryRun false) on the media folder.
        /// </summary>
        private void InitRetention()
        {
            this.retentionTimer = new Timer { Interval = 60000 };
            this.retentionTimer.Tick += async (s, e) => await this.RunRetention(this.Config.Retention, false, false);
            this.Shown += (s, e) => this.retentionTimer.Start();
            this.FormClosing += (s, e) => this.retentionTimer.Stop();
            this.FormClosed += (s, e) => this.retentionTimer.Dispose();
        }

        /// <summary>
        /// Values edited in this panel change nothing until one of the buttons is pressed. Apply
        /// stores them, check and clean-now only use them. Days allow 0..3650 and GiB allow
        /// 0..100000 in steps of 0.5, and the labels say 0 turns a limit off.
        /// </summary>
        private void AddRetentionSettings(FlowLayoutPanel parent)
        {
            parent.Controls.Add(new Label
            {
                Text = "Speicherbegrenzung",
                Font = new Font("Segoe UI Semibold", 11),
                AutoSize = true,
                Margin = new Padding(0, 20, 0, 10)
            });
            var automatic = new PkCheckBox
            {
                Text = "Automatische Bereinigung aktivieren",
                Checked = this.Config.Retention.Enabled,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            };
            var photos = new PkCheckBox
            {
                Text = "Auch Fotos einbeziehen",
                Checked = this.Config.Retention.IncludePhotos,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            };
            parent.Controls.Add(automatic);
            parent.Controls.Add(photos);
            var days = new PkNumeric { Minimum = 0, Maximum = 3650, Value = this.Config.Retention.Days, Width = 90 };
            var gigabytes = new PkNumeric
            {
                Minimum = 0, Maximum = 100000, DecimalPlaces = 1, Increment = 0.5m,
                Value = this.Config.Retention.MaxGB, Width = 90
            };
            var limits = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            limits.Controls.AddRange(new Control[]
            {
                new Label { Text = "Tage (0 = aus)", AutoSize = true, Margin = new Padding(0, 6, 10, 0) }, days,
                new Label { Text = "GiB (0 = aus)", AutoSize = true, Margin = new Padding(16, 6, 10, 0) }, gigabytes
            });
            parent.Controls.Add(limits);
            parent.Controls.Add(new Label
            {
                Text = "Nur unveränderte App-Dateien dieses Benutzers werden bereinigt. Laufende Aufnahmen und vorhandene Dateien ohne App-Kennung bleiben erhalten. Regeln werden erst nach Bestätigung aktiv.",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(0, 12, 0, 12)
            });
            // The buttons act on the unsaved control values: apply and preview through the
            // editor, clean-now through ApplyStoragePolicy, which asks before deleting.
            var editor = new RetentionEditor { automatic = automatic, photos = photos, days = days, gb = gigabytes, owner = this };
            editor.proposed = this.Proposed = editor.ProposedPolicy;
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            var apply = Theme.Button("Regeln übernehmen", editor.ApplyClicked);
            var preview = Theme.Button("Bereinigung prüfen", editor.PreviewClicked);
            var run = Theme.Button("Jetzt bereinigen", (s, e) => this.ApplyStoragePolicy());
            foreach (var button in new[] { apply, preview, run })
            {
                ModernAction(button);
                actions.Controls.Add(button);
            }
            parent.Controls.Add(actions);
        }

        /// <summary>
        /// The wall is disposed when the form closes.
        /// </summary>
        private void InitGpuWall()
        {
            this.gpuWall = new GpuWall(this);
            this.FormClosed += (s, e) => this.gpuWall.Dispose();
        }

        /// <summary>
        /// Unlike the other GPU members it does not check gpuWall for null, so it needs InitGpuWall
        /// to have run first.
        /// </summary>
        public Player AttachGpu(Tile tile, string address, bool preview)
        {
            return this.gpuWall.Attach(tile, address, preview);
        }

        /// <summary>
        /// Without a wall it returns an already completed task, so callers can always await it.
        /// </summary>
        public Task DetachGpu(Tile tile)
        {
            return this.gpuWall == null ? Task.FromResult(0) : this.gpuWall.Detach(tile);
        }

        /// <summary>
        /// A player that renders by itself captures its own frame. Without a player the result is
        /// null. Otherwise the GPU wall supplies the preview frame when window is true, else the
        /// full frame.
        /// </summary>
        public Bitmap CaptureFrame(Tile tile, bool window)
        {
            if (tile.Player != null && !tile.Player.RenderApiOutput) return tile.Player.Capture(window);
            if (tile.Player == null) return null;
            return window ? this.gpuWall.CapturePreview(tile) : this.gpuWall.Capture(tile);
        }

        /// <summary>
        /// Without a wall it returns DateTime.MinValue, so the last frame looks infinitely old.
        /// </summary>
        public DateTime LastGpuFrame(Tile tile)
        {
            return this.gpuWall == null ? DateTime.MinValue : this.gpuWall.LastFrame(tile);
        }

        /// <summary>
        /// Without a wall it returns Size.Empty, which never equals a positive full size in
        /// PhotoFrameReady.
        /// </summary>
        public Size GpuFrameSize(Tile tile)
        {
            return this.gpuWall == null ? Size.Empty : this.gpuWall.FrameSize(tile);
        }

        /// <summary>
        /// These counters read zero while no wall exists.
        /// </summary>
        public int GpuDecoderCount { get { return this.gpuWall == null ? 0 : this.gpuWall.DecoderCount; } }
        public int HardwareDecoderCount { get { return this.gpuWall == null ? 0 : this.gpuWall.HardwareDecoderCount; } }
        public long GpuRenderedFrames { get { return this.gpuWall == null ? 0 : this.gpuWall.RenderedFrames; } }
        public long GpuSkippedFrames { get { return this.gpuWall == null ? 0 : this.gpuWall.SkippedFrames; } }

        /// <summary>
        /// Restores the saved size, clamped between MinimumSize and 7680×4320. If a position was
        /// saved (int.MinValue in X or Y means none), it picks the screen whose working area
        /// overlaps the requested rectangle most, shrinks the size to fit it and moves the window
        /// inside it. With a work area from 0 to 1920 and a saved X of 1800 at width 800, X becomes
        /// max(0, min(1800, 1120)) = 1120.
        /// </summary>
        private void InitWorkspace()
        {
            var state = this.Config.Workspace;
            var size = new Size(Math.Max(this.MinimumSize.Width, Math.Min(7680, state.Width)), Math.Max(this.MinimumSize.Height, Math.Min(4320, state.Height)));
            if (state.X != int.MinValue && state.Y != int.MinValue)
            {
                var requested = new Rectangle(state.X, state.Y, size.Width, size.Height);
                // Falls back to the primary screen only if no screen is listed.
                var screen = Screen.AllScreens.OrderByDescending(s => OverlappingArea(requested, s.WorkingArea))
                    .FirstOrDefault() ?? Screen.PrimaryScreen;
                var work = screen.WorkingArea;
                size = new Size(Math.Min(size.Width, work.Width), Math.Min(size.Height, work.Height));
                this.StartPosition = FormStartPosition.Manual;
                this.Bounds = new Rectangle(
                    Math.Max(work.Left, Math.Min(state.X, work.Right - size.Width)),
                    Math.Max(work.Top, Math.Min(state.Y, work.Bottom - size.Height)),
                    size.Width, size.Height);
            }
            else
            {
                this.Size = size;
            }
            // Bounds are set before maximizing, so the restore bounds are the saved ones.
            if (state.Maximized) this.WindowState = FormWindowState.Maximized;
            // CaptureWorkspace uses this state while the window is minimized.
            this.lastWindowState = state.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            // Debounces saving. QueueWorkspaceSave restarts this timer, so a burst of moves or
            // resizes leads to a single capture and save 750 ms after the last one.
            this.workspaceSaveTimer = new Timer { Interval = 750 };
            this.workspaceSaveTimer.Tick += (s, e) =>
            {
                this.workspaceSaveTimer.Stop();
                this.CaptureWorkspace();
                this.Save();
            };
            this.Resize += this.form_Layout;
            this.LocationChanged += this.form_Layout;
            // Until Shown, workspaceReady is false, so bounds changes during construction and
            // first layout are neither queued nor captured.
            this.Shown += (s, e) => { this.workspaceReady = true; this.QueueWorkspaceSave(); };
            // On close the workspace is captured and saved at once instead of through the timer,
            // which QueueWorkspaceSave no longer starts while closing.
            this.FormClosed += (s, e) => { this.CaptureWorkspace(); this.Save(); if (this.workspaceSaveTimer != null) this.workspaceSaveTimer.Dispose(); };
        }

        /// <summary>
        /// The area two rectangles share, 0 where they do not meet.
        /// </summary>
        private static long OverlappingArea(Rectangle a, Rectangle b)
        {
            var shared = Rectangle.Intersect(a, b);
            return (long)shared.Width * shared.Height;
        }

        /// <summary>
        /// Calling Stop before Start restarts the full 750 ms interval.
        /// </summary>
        private void QueueWorkspaceSave()
        {
            if (this.workspaceSaveTimer == null || !this.workspaceReady || this.closing) return;
            this.workspaceSaveTimer.Stop();
            this.workspaceSaveTimer.Start();
        }

        /// <summary>
        /// In fullscreen it saves the bounds from before fullscreen, and when maximized or
        /// minimized it saves RestoreBounds. Bounds under 200 pixels in either direction are
        /// ignored, so a collapsed window never overwrites a usable size. The Maximized flag
        /// follows the state before fullscreen, or lastWindowState while minimized.
        /// </summary>
        private void CaptureWorkspace()
        {
            if (!this.workspaceReady) return;
            var bounds = this.full ? this.beforeFullscreenBounds : (this.WindowState == FormWindowState.Normal ? this.Bounds : this.RestoreBounds);
            if (bounds.Width < 200 || bounds.Height < 200) return;
            this.Config.Workspace.X = bounds.X;
            this.Config.Workspace.Y = bounds.Y;
            this.Config.Workspace.Width = bounds.Width;
            this.Config.Workspace.Height = bounds.Height;
            this.Config.Workspace.Maximized = this.full
                ? this.beforeFullscreenState == FormWindowState.Maximized
                : (this.WindowState == FormWindowState.Minimized ? this.lastWindowState : this.WindowState) == FormWindowState.Maximized;
            this.Config.Workspace.Fullscreen = this.full;
        }

        /// <summary>
        /// Refreshes the REC bars once a second, but skips ticks while the form is minimized or
        /// disposed.
        /// </summary>
        private void InitRecordingInfo()
        {
            this.recordingInfoTimer = new Timer { Interval = 1000 };
            this.recordingInfoTimer.Tick += (s, e) =>
            {
                if (!this.IsDisposed && this.WindowState != FormWindowState.Minimized) this.RecordingTick();
            };
            this.Shown += (s, e) => this.recordingInfoTimer.Start();
            this.FormClosed += (s, e) => { this.recordingInfoTimer.Stop(); this.recordingInfoTimer.Dispose(); };
        }

        /// <summary>
        /// Passes true when the main form begins closing.
        /// </summary>
        private void InitFloatingViews()
        {
            this.FormClosing += (s, e) => this.CloseFloatingViews(true);
        }

        public bool IsFloatingTile(Tile tile) { return this.floatingViews.ContainsKey(tile); }

        /// <summary>
        /// A tile counts as visible only if it is registered as floating, has a parent form, and
        /// that form is shown and not minimized.
        /// </summary>
        public bool IsFloatingVisible(Tile tile)
        {
            FloatingView view;
            return this.floatingViews.TryGetValue(tile, out view) &&
                tile.FindForm() != null && tile.FindForm().Visible &&
                tile.FindForm().WindowState != FormWindowState.Minimized;
        }

        public bool HasVisibleFloatingViews { get { return this.floatingViews.Keys.Any(t => this.IsFloatingVisible(t)); } }

        /// <summary>
        /// Returns null for a tile that is not floating.
        /// </summary>
        public Form FloatingWindow(Tile tile)
        {
            FloatingView view;
            return this.floatingViews.TryGetValue(tile, out view) ? view.Window : null;
        }

        /// <summary>
        /// A floating view counts as pinned when its window is TopMost.
        /// </summary>
        public bool FloatingPinned(Tile tile)
        {
            FloatingView view;
            return this.floatingViews.TryGetValue(tile, out view) && view.Window.TopMost;
        }

        /// <summary>
        /// Does nothing for a tile that is not floating. The new TopMost value is copied into the
        /// view's State before saving, so the pin is stored with the view.
        /// </summary>
        public void ToggleFloatingPinned(Tile tile)
        {
            FloatingView view;
            if (!this.floatingViews.TryGetValue(tile, out view)) return;
            view.Window.TopMost = !view.Window.TopMost;
            view.State.TopMost = view.Window.TopMost;
            this.Save();
        }
    }
}
