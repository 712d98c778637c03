/*
 * Lets a grid tile float in its own tool window and puts it back again, and also holds the form's
 * timer, menu and key handlers. Floating moves the tile control out of the grid into a new window
 * and puts a placeholder panel in its cell. The window's position is kept in a FloatingViewState
 * inside Config and saved shortly after the window stops moving. Closing the window reverses all
 * of this, and the preservingFloating flag decides whether the saved state is kept so
 * RestoreFloatingViews can reopen it later. The frame, start and save timers drive tile drawing,
 * staggered stream starts and delayed workspace saves.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

using System.Collections.Generic;
using System.Linq;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace CalsaLor
{
public partial class MainForm : Form
{
    /// <summary>
    /// Holds everything one floating tile needs; floatingViews keys these records by tile.
    /// </summary>
    sealed class FloatingView
    {
        public Tile Tile;
        public Form Window;
        public Panel Placeholder;
        public FloatingViewState State;
        /// <summary>
        /// Delays saving so a drag or resize writes Config once, 750 ms after the last move, and
        /// not on every event.
        /// </summary>
        public Timer SaveTimer;
    }

    /// <summary>
    /// Docking only closes the window; the FormClosing handler set up in FloatTile puts the tile
    /// back in the grid. It does nothing for a tile that is not floating.
    /// </summary>
    public void DockFloatingTile(Tile tile)
    {
        FloatingView item;
        if (floatingViews.TryGetValue(tile, out item)) item.Window.Close();
    }

    public void ToggleFloatingTile(Tile tile)
    {
        if (IsFloatingTile(tile)) DockFloatingTile(tile); else FloatTile(tile, null);
    }

    /// <summary>
    /// drop is a screen point, such as where a tile was dragged to. If the tile is already
    /// floating, its window is brought to the front and no second window is made.
    /// </summary>
    public void FloatTile(Tile tile, Point? drop)
    {
        if (tile == null || tile.Camera == null || tile.IsDisposed || grid == null) return;
        FloatingView existing;
        if (floatingViews.TryGetValue(tile, out existing))
        {
            existing.Window.Activate();
            return;
        }
        if (videoFullscreen != null) videoFullscreen.Close();
        // A saved state is matched by both camera id and slot, so the same camera in two slots
        // keeps two separate window positions.
        var state = Config.FloatingViews.FirstOrDefault(v => v.CameraId == tile.Camera.Id && v.Slot == tile.Index);
        if (state == null)
        {
            // A new window goes in the bottom-right corner of the main form's screen with a 24 px
            // margin, using the state's default Width and Height.
            state = new FloatingViewState { CameraId = tile.Camera.Id, Slot = tile.Index };
            var screen = Screen.FromControl(this).WorkingArea;
            state.X = screen.Right - state.Width - 24;
            state.Y = screen.Bottom - state.Height - 24;
            // The offsets put the drop point inside the window's title area, so a drop at
            // (1000,500) gives X 900 and Y 480.
            if (drop.HasValue) { state.X = drop.Value.X - 100; state.Y = drop.Value.Y - 20; }
            Config.FloatingViews.Add(state);
        }
        // The size is raised to the same 340×240 minimum that MinimumSize sets on the window.
        var requested = new Rectangle(state.X, state.Y, Math.Max(340, state.Width), Math.Max(240, state.Height));
        // Picks the screen that overlaps the saved rectangle most, working the area in long so it
        // can't overflow. If no screen overlaps, every area is 0 and the stable sort returns the
        // first screen in AllScreens.
        var target = Screen.AllScreens.OrderByDescending(s => { Rectangle overlap = Rectangle.Intersect(requested, s.WorkingArea); return (long)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height); }).First();
        Rectangle area = target.WorkingArea;
        // Shrinks the window to fit the screen first, then moves it inside; with area 0..1920 and
        // width 400, X 1800 becomes min(1800, 1520) = 1520.
        requested.Width = Math.Min(requested.Width, area.Width); requested.Height = Math.Min(requested.Height, area.Height);
        requested.X = Math.Max(area.Left, Math.Min(requested.X, area.Right - requested.Width));
        requested.Y = Math.Max(area.Top, Math.Min(requested.Y, area.Bottom - requested.Height));
        var window = new Form { Text = tile.Camera.Name, StartPosition = FormStartPosition.Manual, Bounds = requested, MinimumSize = new Size(340, 240),
            FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, TopMost = state.TopMost, KeyPreview = true };
        Theme.Form(window);
        var placeholder = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Margin = new Padding(3) };
        var label = new Label { Dock = DockStyle.Fill, Text = tile.Camera.Name + "\n\nKamera im eigenen Fenster", ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        var dockButton = Theme.Button("Zurück ins Raster", delegate { window.Close(); }); dockButton.Dock = DockStyle.Bottom; dockButton.Height = 36;
        placeholder.Controls.Add(label); placeholder.Controls.Add(dockButton);
        grid.Controls.Remove(tile);
        // The cell is found from the tile's index in row-major order: index 5 in a 4-column grid
        // goes to column 1, row 1.
        grid.Controls.Add(placeholder, tile.Index % grid.ColumnCount, tile.Index / grid.ColumnCount);
        window.Controls.Add(tile); tile.Dock = DockStyle.Fill;
        var view = new FloatingView { Tile = tile, Window = window, Placeholder = placeholder, State = state, SaveTimer = new Timer { Interval = 750 } };
        floatingViews.Add(tile, view);
        var menu = new ContextMenuStrip();
        var pin = new ToolStripMenuItem("Immer im Vordergrund") { CheckOnClick = true, Checked = state.TopMost };
        // A pin change is applied to the window and saved at once, without waiting for the timer.
        pin.CheckedChanged += delegate { window.TopMost = pin.Checked; state.TopMost = pin.Checked; Save(); };
        menu.Items.Add(pin); menu.Items.Add("Zurück ins Raster", null, delegate { window.Close(); });
        window.ContextMenuStrip = menu;
        Action remember = delegate
        {
            if (window.IsDisposed) return;
            // When the window is maximized or minimized, RestoreBounds is used so the saved
            // rectangle is the normal-size one. Slot is refreshed in case the tile's index
            // changed.
            var bounds = window.WindowState == FormWindowState.Normal ? window.Bounds : window.RestoreBounds;
            state.X = bounds.X; state.Y = bounds.Y; state.Width = bounds.Width; state.Height = bounds.Height; state.Slot = tile.Index;
        };
        view.SaveTimer.Tick += delegate { view.SaveTimer.Stop(); remember(); Save(); };
        EventHandler scheduleSave = delegate { view.SaveTimer.Stop(); view.SaveTimer.Start(); };
        window.LocationChanged += scheduleSave; window.Resize += scheduleSave;
        // The order matters: the bounds are read while the window still exists, and the tile is
        // taken out of the window before FormClosed disposes the window.
        window.FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (videoFullscreen != null && zoomed == tile) videoFullscreen.Close();
            remember();
            view.SaveTimer.Stop();
            window.Controls.Remove(tile);
            // The tile goes back only while both the tile and the grid are still alive; otherwise
            // it is left out of both.
            if (!tile.IsDisposed && grid != null && !grid.IsDisposed)
            {
                grid.Controls.Remove(placeholder);
                grid.Controls.Add(tile, tile.Index % grid.ColumnCount, tile.Index / grid.ColumnCount);
                tile.Dock = DockStyle.Fill;
            }
            floatingViews.Remove(tile);
            // While floating views are being preserved, the Config entry stays so the window can
            // be reopened later.
            if (!preservingFloating) Config.FloatingViews.Remove(state);
            // While the main form is closing, its own FormClosing handler saves, so no save is
            // done here.
            if (!closing) Save();
        };
        // The tile was already removed from the window, so disposing the window does not dispose
        // the tile.
        window.FormClosed += delegate { view.SaveTimer.Dispose(); placeholder.Dispose(); menu.Dispose(); window.Dispose(); };
        // The save writes the new or updated state entry at once.
        window.Show(); Save();
    }

    /// <summary>
    /// Closes every floating window and sets preservingFloating for that time. The old value is put
    /// back afterwards, even if a close throws.
    /// </summary>
    void CloseFloatingViews(bool preserve)
    {
        bool previous = preservingFloating;
        preservingFloating = preserve;
        // A copy is looped over because each close removes its entry from floatingViews.
        try { foreach (var view in floatingViews.Values.ToArray()) view.Window.Close(); }
        finally { preservingFloating = previous; }
    }

    void RestoreFloatingViews()
    {
        // A copy of the list is looped over so the loop is not affected if FloatTile changes it.
        // Entries with no matching slot and camera are left in Config untouched.
        foreach (var state in Config.FloatingViews.ToArray())
        {
            var tile = tiles.FirstOrDefault(t => t.Index == state.Slot && t.Camera != null && t.Camera.Id == state.CameraId);
            if (tile != null && !IsFloatingTile(tile)) FloatTile(tile, null);
        }
    }

    /// <summary>
    /// Each stream variant takes the token and endpoint of the profile with exactly the same
    /// address. Variants with no match keep their old values, and one save is always done.
    /// </summary>
    public void RememberStreamProfiles(Camera camera, List<FoundCamera> profiles)
    {
        foreach (var variant in camera.StreamVariants)
        {
            var profile = profiles.FirstOrDefault(p => p.Address == variant.Url);
            if (profile == null) continue;
            variant.ProfileToken = profile.ProfileToken;
            variant.MediaEndpoint = profile.MediaEndpoint;
        }
        Save();
    }

    void grid_ValueChanged(object s, EventArgs e) { ApplyGrid(); }

    void gpu_SelectedIndexChanged(object s, EventArgs e)
    {
        Config.Adapter = (string)gpu.SelectedItem; Save(); Build();
    }

    void btnAdd_Click(object s, EventArgs e) { Edit(null); }
    async void btnSearch_Click(object s, EventArgs e) { await DiscoverCamerasAsync(); }
    async void connect_Click(object s, EventArgs e) { await CheckUnsafeProfilesAsync(); }
    void full_Click(object s, EventArgs e) { Full(); }
    void help_Click(object s, EventArgs e) { Help(); }
    void pause_Click(object s, EventArgs e) { SetLivePaused(!paused); }
    /// <summary>
    /// Applies the current pause state again on every tick.
    /// </summary>
    void timer_Tick(object s, EventArgs e) { if (timer != null) SuspendStreams(paused); }
    void v380_Click(object s, EventArgs e) { ConfigureV380(); }
    void showAll_Click(object s, EventArgs e) {
        // ActivateAll may change Config, so the column and row controls are read back from it
        // before rebuilding.
        Maintenance.ActivateAll(Config); columns.Value = Config.Columns;
        rows.Value = Config.Rows; Save(); RefreshList(); Build();
    }
    async void reseller_Click(object s, EventArgs e) { await DiscoverCamerasAsync(); }

    void PaintFrame(object s, EventArgs e)
    {
        if (!suspended) foreach (var t in tiles) t.Tick();
        Process p = Process.GetCurrentProcess();
        var now = p.TotalProcessorTime; var at = DateTime.UtcNow;
        // The CPU share is process CPU time over wall time, divided by the core count. 0.4 s of
        // CPU over 1 s on 4 cores gives 10 %. Wall time is at least 0.1 s so the division never
        // uses zero.
        double cpu=(now-lastCpu).TotalSeconds, wall=Math.Max(0.1,(at-lastCpuAt).TotalSeconds);
        cpuPercent = cpu/wall/Environment.ProcessorCount*100; lastCpu=now; lastCpuAt=at;
        footer.Text = (suspended?"PAUSIERT   ·   ":"") + (grid == null ? Config.Columns : grid.ColumnCount) + " × " + (grid == null ? Config.Rows : grid.RowCount) + " Felder   ·   " + Config.Cameras.Count + " gespeicherte Kameras   ·   "
            + tiles.Count(t => t.Player != null && t.Player.Hardware) + " " + I18n.T("GPU-Bilder")
            + "   ·   " + HardwareDecoderCount + " " + I18n.T("GPU-Decoder")
            +  "   ·   CPU " + cpuPercent.ToString("0.0") + " %   ·   RAM " + (p.WorkingSet64 / 1048576) + " MB   ·   " + Config.Adapter;
        p.Dispose();
    }

    void startTimer_Tick(object s, EventArgs e)
    {
        if (suspended) return;
        // Starts at most one queued tile per tick to spread out stream starts. A disposed tile
        // uses up its tick without starting anything. Nothing is started while streams are
        // suspended.
        if (startQueue.Count > 0) { var t = startQueue.Dequeue(); if (!t.IsDisposed) { t.Start(); return; } }
        else startTimer.Stop();
    }

    void recordingTimer_Tick(object s, EventArgs e) { CheckRecordings(); if (DateTime.UtcNow < noticeUntil) footer.Text = notice; }
    async Task LoadDiscoveredCamerasAtStartupAsync()
    {
        RefreshList();
        if (pkLicense == null && pkLocalLicense != null)
        {
            // The form may close while this await runs, so the check below keeps it from building
            // or starting the timer on a closed form.
            pkLicense = await pkLocalLicense;
        }

        if (!closing && !IsDisposed)
        {
            Build();
            timer.Start();
        }
    }
    void form_FormClosing(object s, FormClosingEventArgs e)
    {
        // closing is set first so floating windows that close afterwards skip their own save.
        closing = true; timer.Stop(); startTimer.Stop(); Save(); foreach (var t in tiles) t.Stop();
    }
    void form_KeyDown(object s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F11) { Full(); e.Handled = true; }
        if (e.KeyCode == Keys.Escape)
        {
            // Escape leaves zoom before it leaves full screen, one step per key press.
            if (zoomed != null) Zoom(zoomed); else if (full) Full();
        }
    }

    static bool IsVideoTile(Tile t) { return t.Recording != null; }

    internal async Task CheckUnsafeProfilesAsync()
    {
        toolbar.Enabled = side.Enabled = wall.Enabled = false;
        // Saves before Prepare runs so it works on the current stored data. The streams are
        // suspended while the profiles are checked.
        timer.Stop(); Save(); SuspendStreams(true);
        footer.Text = "Hochauflösende ONVIF-Profile und weitere Geräte werden geladen …";
        try
        {
            await Task.Run(delegate { Maintenance.Prepare(Path.Combine(Store.Folder, "profile-check.txt")); });
            // Config is replaced by a fresh load because Prepare changes the stored data, not the
            // copy in memory. If Prepare fails, the old Config stays in place.
            Config = Store.Load();
            columns.Value = Config.Columns;
            rows.Value = Config.Rows;
            RefreshList();
            Build();
            UiMessage.Show(this, "Die höchsten angebotenen ONVIF-Profile wurden ausgewählt. Geräte mit fehlendem Zugang bleiben in der Kameraliste und können lokal bearbeitet werden.",
                "Auflösung aktualisiert");
        }
        catch
        {
            UiMessage.Show(this, "Profile konnten nicht vollständig geladen werden. Vorhandene Kameras bleiben gespeichert.");
        }
        finally
        {
            toolbar.Enabled = side.Enabled = wall.Enabled = true;
            // The streams go back to whatever the user's pause setting was, not simply to running.
            SuspendStreams(paused);
            timer.Start();
        }
    }

    void SaveWorkspaceAfterUpdateChange()
    {
        Save();
    }

    void UpdateLicenseRequirement(string text)
    {
        Notice(text);
    }

    static bool IsAvailableFreigabeManual(Camera c) { return c.Kind != "USB" && c.Kind != "V380" && c.DeviceService != "" && c.StreamVariants.Count == 0; }
    /// <summary>
    /// This is true only for a network camera with a 1×1 crop that has both a device service and a
    /// stream URL.
    /// </summary>
    static bool IsSingleStreamCamera(Camera c) { return c.Kind != "USB" && c.Kind != "V380" && c.CropColumns * c.CropRows == 1 && !string.IsNullOrWhiteSpace(c.DeviceService) && !string.IsNullOrEmpty(c.Url); }
    /// <summary>
    /// The copy carries only the identity and access fields, and no stream or layout data.
    /// </summary>
    static Camera ProfileCheckCopy(Camera c) { return new Camera { Id = c.Id, Secret = c.Secret, SourceId = c.SourceId, DeviceService = c.DeviceService }; }
    static bool CredentialsAdded(QualityProfiles.Pair p) { return p.OverviewSecret != ""; }
    static bool HasRecording(Tile t) { return t.Recording != null; }
    static string RecordingFile(Tile t) { return t.Recording.FilePath; }
    static bool IsRecordingTile(Tile t) { return t.Recording != null; }

    void form_Layout(object sender, EventArgs e)
    {
        // Keeps the last window state that was not minimized.
        if (WindowState != FormWindowState.Minimized) lastWindowState = WindowState;
        QueueWorkspaceSave();
    }

    void form_ResizeEnd(object sender, EventArgs e)
    {
        QueueWorkspaceSave();
    }

    void workspaceSaveTimer_Tick(object sender, EventArgs e)
    {
        workspaceSaveTimer.Stop();
        // Saves only after the workspace is ready and not while closing, so layout events during
        // start-up or shutdown write nothing.
        if (workspaceReady && !closing) Save();
    }

    void form_FormClosed(object sender, FormClosedEventArgs e)
    {
        workspaceSaveTimer.Stop();
        workspaceSaveTimer.Dispose();
    }
}
}
