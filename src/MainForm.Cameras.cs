/*
 * Runs the main window's camera features: the grouped camera list, grid tiles, the undo history
 * for removed views, fullscreen and the sidebar, storage folders, photos, recordings and pan/tilt
 * dialogs. Config is the shared state, holding the cameras, the slot list that maps each grid
 * index to a camera Id (an empty string marks an empty slot) and the undo history. Most changes
 * follow the same order: update Config, then refresh the list or rebind the affected tiles, then
 * Save, and Build when the grid layout itself changes. The recordingChange flag links
 * ToggleRecordingAsync and CheckRecordings, so a recording that is being started or stopped is not
 * handled twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rotation is refused while any tile is recording, not only this one. The new angle is
        /// applied to every tile whose Camera is the same object, and the result is saved.
        /// </summary>
        public void Rotate(Tile tile, int degrees, bool reset = false)
        {
            if (tile.Camera == null) return;
            if (tiles.Any(t => t.Recording != null))
            {
                Notice("Bitte die Aufnahme vor einer Änderung der Bilddrehung beenden.");
                return;
            }
            // Double modulo keeps the angle in 0..359 for negative steps, for example rotation 0
            // with degrees -90 gives (-90 % 360) = -90, then +360 = 270, then % 360 = 270; reset
            // forces 0.
            tile.Camera.Rotation = reset ? 0 : (((tile.Camera.Rotation + degrees) % 360) + 360) % 360;
            foreach (var linked in tiles.Where(t => t.Camera == tile.Camera))
            {
                // Players that render through the API output are not sent the rotate command; only
                // their header is updated.
                if (linked.Player != null && !linked.Player.RenderApiOutput)
                    linked.Player.Command("set", "video-rotate", tile.Camera.Rotation.ToString());
                linked.UpdateHeader();
            }
            Save();
        }
        public void Zoom(Tile tile) { ToggleVideoFullscreen(tile); }
        /// <summary>
        /// Prefills the dialog with the URL of the first camera of kind "V380", or an empty string
        /// if there is none. On OK, V380Setup.Apply writes the stream URL into Config, and the
        /// list, the saved file and the grid are all refreshed.
        /// </summary>
        public void ConfigureV380()
        {
            var current = Config.Cameras.FirstOrDefault(c => c.Kind == "V380");
            using (var dialog = new V380Dialog(current == null ? "" : current.Url))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                V380Setup.Apply(Config, dialog.StreamUrl);
                RefreshList();
                Save();
                Build();
            }
        }
        public void Edit(Camera camera)
        {
            // Cameras of kind "V380", or whose name starts with "Halle Eingang", always go to the
            // V380 dialog instead of the general camera dialog.
            if (camera != null && (camera.Kind == "V380" || camera.Name.StartsWith("Halle Eingang")))
            {
                ConfigureV380();
                return;
            }
            using (var dialog = new CameraDialog(camera, null))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A null camera means a new one, so the dialog's Camera is appended. An existing
                // camera is not added again, and the Save that follows stores the changes.
                if (camera == null) Config.Cameras.Add(dialog.Camera);
                RefreshList();
                Save();
                Build();
            }
        }
        /// <summary>
        /// Removes the selected camera after the user confirms. It records the camera, its list
        /// position and every slot it filled, so that UndoCamera can put all of them back.
        /// </summary>
        void DeleteCamera()
        {
            var selected = SelectedCamera;
            if (selected == null) return;
            if (UiMessage.Show(this, "Diese Kamera aus der Liste entfernen? Du kannst den Schritt mit Rückgängig wiederherstellen.", "Kamera entfernen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // IndexOf must run before Remove, or the stored position would be -1.
            var undo = new CameraUndo { Removed = selected, CameraIndex = Config.Cameras.IndexOf(selected) };
            Config.Cameras.Remove(selected);
            // Each slot that showed the camera is cleared to an empty string and rebound, so its
            // tile drops the stream at once.
            for (var i = 0; i < Config.Slots.Count; i++)
                if (Config.Slots[i] == selected.Id)
                {
                    undo.Slots.Add(new SlotBackup { Index = i, CameraId = selected.Id });
                    Config.Slots[i] = "";
                    RebindTile(i);
                }
            PushUndo(undo);
            Save();
            RefreshList();
        }

        /// <summary>
        /// Toggles borderless fullscreen. On entry it stores the state and bounds to return to. A
        /// minimized window uses lastWindowState, and a window that is not normal uses
        /// RestoreBounds, because Bounds then holds the maximized or minimized rectangle.
        /// </summary>
        void Full()
        {
            if (!full)
            {
                beforeFullscreenState = WindowState == FormWindowState.Minimized ? lastWindowState : WindowState;
                beforeFullscreenBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                oldBorder = FormBorderStyle;
                full = true;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                toolbar.Visible = false;
                side.Visible = false;
                footer.Visible = false;
            }
            else
            {
                full = false;
                FormBorderStyle = oldBorder;
                // Switching to Normal before assigning Bounds makes the stored rectangle apply to
                // the restored window. After that, the saved state, for example Maximized, is set
                // again. A zero width means no bounds were captured, so the window keeps its
                // current size.
                WindowState = FormWindowState.Normal;
                if (beforeFullscreenBounds.Width > 0) Bounds = beforeFullscreenBounds;
                WindowState = beforeFullscreenState;
                toolbar.Visible = true;
                side.Visible = !Config.SidebarCollapsed;
                footer.Visible = true;
            }
            // ApplySidebar runs in both directions so that the sidebar and its handle match the
            // new full flag and the collapsed setting.
            ApplySidebar();
            Save();
        }

        void Help()
        {
            UiMessage.Show(this, "Kameraansichten per Drag-and-drop zuordnen.\nFotos und Aufnahmen direkt am Kamerafenster starten.\nEinstellungen über das Zahnrad öffnen.\nKameratitel aus dem Programm ziehen: eigenes Fenster. Beim Schließen automatisch zurück ins Raster.\nRechtsklick: Bild drehen, Speicherorte, Kamera bearbeiten.\nRückgängig oder Strg+Z stellt entfernte Ansichten wieder her.\nF11: Vollbild. Esc: zurück.", "RalroLor · Hilfe");
        }

        /// <summary>
        /// Group nodes have no Tag, so selecting a group header yields null.
        /// </summary>
        Camera SelectedCamera => cameras.SelectedNode == null ? null : cameras.SelectedNode.Tag as Camera;

        void InitCameraTree()
        {
            cameras = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Bg,
                ForeColor = Theme.Text,
                LineColor = Theme.Muted,
                ItemHeight = 31,
                HideSelection = false,
                ShowLines = false,
                FullRowSelect = true
            };
            // A right click selects the clicked node first, so the context menu acts on that
            // camera and not on an earlier selection.
            cameras.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) cameras.SelectedNode = e.Node; };
            cameras.ItemDrag += (s, e) =>
            {
                var node = e.Item as TreeNode;
                var camera = node == null ? null : node.Tag as Camera;
                // The drag payload is "camera:" plus the camera Id. The first tile that already
                // shows this camera becomes the source, which supplies the preview image and
                // allows tearing the view out into its own window.
                if (camera != null) BeginCameraDrag(cameras, "camera:" + camera.Id, tiles.FirstOrDefault(t => t.Camera != null && t.Camera.Id == camera.Id), camera);
            };
            cameras.NodeMouseDoubleClick += (s, e) => { if (e.Node.Tag is Camera) Edit((Camera)e.Node.Tag); };
            var menu = new ContextMenuStrip();
            // Edit would treat null as "add a new camera", so the menu checks for a selection
            // first. CameraStorage and DeleteCamera return on their own when nothing is selected.
            menu.Items.Add("Bearbeiten / Auflösung", null, delegate { if (SelectedCamera != null) Edit(SelectedCamera); });
            menu.Items.Add("Speicherorte für diese Kamera", null, delegate { CameraStorage(SelectedCamera); });
            menu.Items.Add("Drei Teilansichten erstellen", null, delegate { SplitCamera(); });
            menu.Items.Add("Aus Kameraliste entfernen", null, delegate { DeleteCamera(); });
            cameras.ContextMenuStrip = menu;
        }

        void InitMainFeatures()
        {
            // A narrow arrow button on the left edge collapses and expands the sidebar.
            sidebarHandle = new Button { Dock = DockStyle.Left, Width = 22, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Accent, Text = "‹", TabStop = false };
            sidebarHandle.FlatAppearance.BorderSize = 0;
            sidebarHandle.Click += (s, e) => ToggleSidebar();
            Controls.Add(sidebarHandle);
            // The handle's position in Controls sets the order in which docking lays it out among
            // the form's other docked controls.
            Controls.SetChildIndex(sidebarHandle, 1);
            toolbar.Controls.Add(Theme.Button("Medienordner", (s, e) => {
                // The folder is created first, so the shell can open it even before any photo has
                // been saved.
                Directory.CreateDirectory(MediaFolder);
                MediaFiles.Open(MediaFolder);
            }));
            toolbar.Controls.Add(Theme.Button("Speicherort wählen", (s, e) => {
                using (var dialog = new FolderBrowserDialog { SelectedPath = MediaFolder, Description = "Ordner für Fotos und Aufnahmen" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { Config.MediaDirectory = dialog.SelectedPath; Save(); }
            }));
            ApplySidebar();
        }

        void InitSettingsToolbar() { InitModernSettings(); }

        /// <summary>
        /// Fullscreen hides both the sidebar and its handle. The collapsed setting hides only the
        /// sidebar, and the arrow points the way the next click will move it.
        /// </summary>
        void ApplySidebar()
        {
            side.Visible = !Config.SidebarCollapsed && !full;
            sidebarHandle.Visible = !full;
            sidebarHandle.Text = Config.SidebarCollapsed ? "›" : "‹";
        }
        public void ToggleSidebar()
        {
            Config.SidebarCollapsed = !Config.SidebarCollapsed;
            ApplySidebar();
            Save();
        }
        /// <summary>
        /// Streams stay suspended while the form is minimized, even after pause is switched off.
        /// </summary>
        public void SetLivePaused(bool value)
        {
            paused = value;
            SuspendStreams(paused || WindowState == FormWindowState.Minimized);
        }
        /// <summary>
        /// Rebuilds the tree from Config while keeping the selection and the expanded groups. The
        /// selection is matched by camera Id, not by reference, because Search can replace camera
        /// instances. Expanded groups are matched by node Name, which holds the untranslated group
        /// key and not the translated, counted display text. On the first build, every group is
        /// expanded.
        /// </summary>
        void RefreshCameraTree()
        {
            var selected = SelectedCamera;
            var expanded = cameras.Nodes.Cast<TreeNode>().Where(n => n.IsExpanded).Select(n => n.Name).ToArray();
            var firstBuild = cameras.Nodes.Count == 0;
            cameras.BeginUpdate();
            cameras.Nodes.Clear();
            // Groups are shown in this fixed order, and empty groups are left out.
            foreach (var group in new[] { "Netzwerk / ONVIF", "V380Pro", "USB-Kameras", "Virtuelle Kameras" })
            {
                var items = Config.Cameras.Where(c => CameraGroup(c) == group).ToList();
                if (items.Count == 0) continue;
                var node = new TreeNode(I18n.T(group) + " (" + items.Count + ")")
                {
                    Name = group,
                    ForeColor = Theme.Accent
                };
                foreach (var camera in items)
                {
                    var item = new TreeNode(camera.Name) { Tag = camera };
                    node.Nodes.Add(item);
                    if (selected != null && camera.Id == selected.Id) cameras.SelectedNode = item;
                }
                cameras.Nodes.Add(node);
                if (firstBuild || expanded.Contains(group)) node.Expand();
            }
            cameras.EndUpdate();
        }
        /// <summary>
        /// The order of the checks matters: a name containing "Virtual", or the name "Logi
        /// Capture", wins over Kind, so such a USB camera is listed as virtual. The returned
        /// strings must match the group keys in RefreshCameraTree.
        /// </summary>
        static string CameraGroup(Camera camera)
        {
            if (camera.Name.Contains("Virtual") || camera.Name == "Logi Capture") return "Virtuelle Kameras";
            if (camera.Kind == "USB") return "USB-Kameras";
            if (camera.Kind == "V380") return "V380Pro";
            return "Netzwerk / ONVIF";
        }
        /// <summary>
        /// DoDragDrop blocks in its own message loop, and the 16 ms timer keeps the borderless
        /// preview 16 pixels below and to the right of the cursor. If the snapshot fails, the
        /// preview shows only the name. Escape marks the drag as cancelled. The finally block
        /// always unhooks the handler, stops the timer, closes the preview and clears the source
        /// and highlight marks on every tile.
        /// </summary>
        public void BeginCameraDrag(Control origin, string data, Tile source, Camera camera)
        {
            Bitmap snapshot = null;
            if (source != null && source.Player != null)
            {
                try { snapshot = source.CachedDragPreview(); } catch { snapshot = null; }
            }
            using (var preview = new DragPreview(snapshot, camera.Name))
            using (var follow = new Timer { Interval = 16 })
            {
                if (source != null) source.SetDragSource(true);
                preview.Location = new Point(Cursor.Position.X + 16, Cursor.Position.Y + 16);
                follow.Tick += (s, e) => preview.Location = new Point(Cursor.Position.X + 16, Cursor.Position.Y + 16);
                var cancelled = false;
                QueryContinueDragEventHandler stopOnEscape = delegate(object s, QueryContinueDragEventArgs e) { if (e.EscapePressed) cancelled = true; };
                origin.QueryContinueDrag += stopOnEscape;
                DragDropEffects effect = DragDropEffects.None;
                try
                {
                    preview.Show(this);
                    follow.Start();
                    effect = origin.DoDragDrop(data, DragDropEffects.Move);
                }
                finally
                {
                    origin.QueryContinueDrag -= stopOnEscape;
                    follow.Stop();
                    preview.Close();
                    foreach (var tile in tiles) { tile.SetDragSource(false); tile.SetDragHighlight(false); }
                }
                // A tile is floated only when no target accepted the drop, the button is released,
                // Escape was not pressed and the cursor is outside the form. A drop on the desktop
                // therefore opens a separate window at the cursor.
                if (source != null && !cancelled && effect == DragDropEffects.None && MouseButtons == MouseButtons.None)
                {
                    if (!Bounds.Contains(Cursor.Position)) FloatTile(source, Cursor.Position);
                }
            }
        }
        /// <summary>
        /// History is capped at 20 entries, and the oldest entries are dropped first, so a 21st
        /// push removes index 0.
        /// </summary>
        void PushUndo(CameraUndo undo)
        {
            Config.UndoHistory.Add(undo);
            while (Config.UndoHistory.Count > 20) Config.UndoHistory.RemoveAt(0);
            if (undoButton != null) undoButton.Enabled = true;
        }
        public void ConfirmClear(int index)
        {
            // An index out of range or an already empty slot returns without asking.
            if (index < 0 || index >= Config.Slots.Count || Config.Slots[index] == "") return;
            if (UiMessage.Show(this, "Dieses Kamerafenster leeren? Die Kamera bleibt in der Liste und kann mit Rückgängig wiederhergestellt werden.", "Fenster leeren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Clear(index);
        }
        /// <summary>
        /// Restores the newest undo entry first, last in first out. The removed camera is inserted
        /// again only if no camera with its Id is present. An entry without a removed camera only
        /// restores its slots.
        /// </summary>
        public void UndoCamera()
        {
            if (Config.UndoHistory.Count == 0) return;
            var undo = Config.UndoHistory[Config.UndoHistory.Count - 1];
            Config.UndoHistory.RemoveAt(Config.UndoHistory.Count - 1);
            if (undo.Removed != null && !Config.Cameras.Any(c => c.Id == undo.Removed.Id))
                Config.Cameras.Insert(Math.Max(0, Math.Min(Config.Cameras.Count, undo.CameraIndex)), undo.Removed);
            foreach (var slot in undo.Slots)
            {
                while (Config.Slots.Count <= slot.Index) Config.Slots.Add("");
                Config.Slots[slot.Index] = slot.CameraId;
                RebindTile(slot.Index);
            }
            RefreshList();
            Save();
            if (undoButton != null) undoButton.Enabled = Config.UndoHistory.Count > 0;
            Notice("Kameraansicht wiederhergestellt.");
        }
        void InitUndo()
        {
            undoButton = Theme.Button("↶ Rückgängig", (s, e) => UndoCamera());
            // The button starts enabled only if the persisted history already has entries.
            undoButton.Enabled = Config.UndoHistory.Count > 0;
            toolbar.Controls.Add(undoButton);
            KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.Z) { UndoCamera(); e.Handled = true; } };
        }
        /// <summary>
        /// Builds a modal dialog for per-camera photo and video folders. Edits are kept in chosen
        /// until Speichern is pressed; Abbrechen or closing the window leaves the camera unchanged.
        /// An empty entry means the default folder, which MediaFiles.FolderFor works out under
        /// MediaFolder.
        /// </summary>
        public void CameraStorage(Camera camera)
        {
            if (camera == null) return;
            using (var dialog = new Form())
            {
                Theme.Form(dialog);
                dialog.Text = "Speicherorte · " + camera.Name;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(760, 340);
                dialog.MinimumSize = new Size(650, 380);
                // The layout uses row 0 for the intro, rows 1 and 3 for the titles, rows 2 and 4
                // for the path, browse and reset controls, and row 5 for the buttons.
                var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 6, Padding = new Padding(16) };
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
                var intro = new Label { Dock = DockStyle.Fill, Text = "Standard: allgemeiner Medienordner mit eigenem Kameraordner für Fotos und Videos. Ein hier gewählter Ordner hat für diese Kamera Vorrang und bleibt gespeichert.\nAllgemeiner Medienordner: " + MediaFolder, AutoEllipsis = true };
                p.Controls.Add(intro, 0, 0);
                p.SetColumnSpan(intro, 3);
                p.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
                var chosen = new[] { camera.PhotoDirectory ?? "", camera.VideoDirectory ?? "" };
                for (var i = 0; i < 2; i++)
                {
                    // The for variable is shared by all passes of the loop, so each pass copies it
                    // into index for its own handlers.
                    var index = i;
                    var kind = i == 0 ? "Fotos" : "Videos";
                    var title = new Label { Text = kind, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft };
                    p.Controls.Add(title, 0, i * 2 + 1);
                    p.SetColumnSpan(title, 3);
                    p.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
                    var path = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
                    Action refresh = () => path.Text = string.IsNullOrWhiteSpace(chosen[index]) ? "Standard: " + MediaFiles.FolderFor(MediaFolder, camera, kind) : chosen[index];
                    refresh();
                    var browse = Theme.Button("Ordner wählen", (s, e) =>
                    {
                        using (var folder = new FolderBrowserDialog { Description = kind + " für " + camera.Name, SelectedPath = string.IsNullOrWhiteSpace(chosen[index]) ? MediaFolder : chosen[index] })
                            if (folder.ShowDialog(dialog) == DialogResult.OK) { chosen[index] = folder.SelectedPath; path.Text = chosen[index]; }
                    });
                    browse.Dock = DockStyle.Fill;
                    // Reset clears the pending entry and shows the default path. The path is
                    // computed from a probe camera that copies only Name and Id, so the camera's
                    // own folder settings do not appear in that text.
                    var reset = Theme.Button("Allgemeinen verwenden", (s, e) => { chosen[index] = ""; var probe = new Camera { Name = camera.Name, Id = camera.Id }; path.Text = "Standard: " + MediaFiles.FolderFor(MediaFolder, probe, kind); });
                    reset.Dock = DockStyle.Fill;
                    p.Controls.Add(path, 0, i * 2 + 2);
                    p.Controls.Add(browse, 1, i * 2 + 2);
                    p.Controls.Add(reset, 2, i * 2 + 2);
                    p.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                }
                var save = Theme.Button("Speichern", (s, e) =>
                {
                    camera.PhotoDirectory = chosen[0];
                    camera.VideoDirectory = chosen[1];
                    Save(); dialog.DialogResult = DialogResult.OK; dialog.Close();
                    Notice("Speicherorte gespeichert. Laufende Aufnahmen bleiben in ihrem bisherigen Ordner.");
                });
                save.Dock = DockStyle.Right;
                var cancel = Theme.Button("Abbrechen", (s, e) => dialog.Close());
                cancel.Dock = DockStyle.Left;
                var right = new Panel { Dock = DockStyle.Fill };
                right.Controls.Add(save);
                right.Controls.Add(cancel);
                p.Controls.Add(right, 0, 5);
                p.SetColumnSpan(right, 3);
                p.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                dialog.Controls.Add(p);
                dialog.ShowDialog(this);
            }
        }
        public string MediaFolder
        {
            get
            {
                // A blank setting falls back to a CalsaLor subfolder of the user's Videos folder.
                return String.IsNullOrWhiteSpace(Config.MediaDirectory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CalsaLor")
                    : Config.MediaDirectory;
            }
        }
        /// <summary>
        /// Shows the text in the footer at once and stores it with an expiry ten seconds ahead in
        /// UTC.
        /// </summary>
        public void Notice(string text)
        {
            notice = text;
            noticeUntil = DateTime.UtcNow.AddSeconds(10);
            footer.Text = text;
        }
        /// <summary>
        /// Notice for callers on other threads; the text is shown on the UI thread.
        /// </summary>
        void NoticeThreadsafe(string text)
        {
            if (InvokeRequired) BeginInvoke((Action<string>)Notice, text); else Notice(text);
        }
        public void RefreshRecordingBadges()
        {
            // Returns when the tree has not been built yet or has been disposed. Each camera node
            // is marked red with a REC suffix if any tile with the same Id is recording. Otherwise
            // its plain name and color are restored.
            if (cameras == null || cameras.IsDisposed) return;
            foreach (TreeNode group in cameras.Nodes)
                foreach (TreeNode node in group.Nodes)
                {
                    var camera = node.Tag as Camera;
                    if (camera == null) continue;
                    bool recording = tiles.Any(t => t.Camera != null && t.Camera.Id == camera.Id && t.Recording != null);
                    node.Text = camera.Name + (recording ? " ● REC" : "");
                    node.ForeColor = recording ? Color.Red : Theme.Text;
                }
        }
        /// <summary>
        /// Saves the current frame as a PNG and returns its path, or null on failure. An expected
        /// width or height of 0 skips that check. A null frame or a size mismatch throws into the
        /// catch, so every failure gives the same notice and a null result. MediaLibrary.Register
        /// runs only after the file is written.
        /// </summary>
        public string TakePhoto(Tile tile, int expectedWidth = 0, int expectedHeight = 0)
        {
            if (tile.Camera == null || tile.Player == null || !tile.Player.HasPicture)
            {
                Notice("Für ein Foto muss ein Livebild vorhanden sein.");
                return null;
            }
            try
            {
                var path = MediaFiles.PathFor(MediaFolder, tile.Camera, "Fotos", ".png");
                using (var raw = CaptureFrame(tile, false))
                {
                    if (raw == null || (expectedWidth > 0 && raw.Width != expectedWidth) || (expectedHeight > 0 && raw.Height != expectedHeight)) throw new Exception();
                    using (var transformed = MediaFiles.Transform(raw, tile.Camera, tile.Player))
                        transformed.Save(path, ImageFormat.Png);
                }
                MediaLibrary.Register(path, tile.Camera, "Fotos", DateTime.UtcNow, true);
                Notice("Foto gespeichert: " + Path.GetFileName(path));
                return path;
            }
            catch
            {
                Notice("Foto konnte nicht gespeichert werden. Livebild und Speicherort prüfen.");
                return null;
            }
        }
        /// <summary>
        /// Reacts to recorders that exited on their own, unless a start or stop is already in
        /// progress. The list is copied with ToArray because ToggleRecordingAsync changes the Recording
        /// property during the loop. Each call runs without await up to its first await.
        /// </summary>
        void CheckRecordings()
        {
            if (recordingChange) return;
            foreach (var finished in tiles.Where(t => t.Recording != null && t.Recording.HasExited).ToArray())
            {
                Notice("Aufnahme beendet. Speicher und Kameraverbindung prüfen.");
                _ = ToggleRecordingAsync(finished);
            }
        }
    }
}
