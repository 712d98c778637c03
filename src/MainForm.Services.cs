/*
 * Main window services for the camera wall: licence loading, update checks, the demo camera limit,
 * the live-buffer setting, and fullscreen for single tiles. InitPkServices wires the licence and
 * branding into the form's FormClosing event; the startup update check runs in
 * InitializeLicenseAsync. ApplyDemoPresentation
 * uses CanShowCamera to stop tiles beyond the demo limit and queue them to start again once
 * allowed. A 75 ms timer polls each player for input requests, and those requests drive
 * ToggleVideoFullscreen's moves of a tile between the grid, its floating window and a borderless
 * fullscreen form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Reflection;

namespace CalsaLor {
  public partial class MainForm : Form {
    void InitPkServices() {
      // The licence client is built on a pool thread so reading Store.Folder does not block form
      // setup; pkLocalLicense holds that pending task.
      pkLocalLicense = Task.Run<LicenseClient>(delegate { return new LicenseClient(Store.Folder); });
      Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(MainForm).Assembly.Location);
      settingsWindow.Icon = Icon;
      // Only the first Label in the toolbar is restyled; the logo goes in at child index 0 so it
      // sits before the title.
      var title = toolbar.Controls.OfType<Label>().FirstOrDefault();
      if (title != null) {
        title.ForeColor = Theme.Text; title.Font = new Font("Segoe UI Semibold", 13F);
        var mark = new PictureBox { Image = TalneVik.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(36, 34), Margin = new Padding(2, 3, 8, 0) };
        toolbar.Controls.Add(mark); toolbar.Controls.SetChildIndex(mark, 0);
      }
      licenseButton = Theme.Button("Lizenz & Updates", delegate { ShowLicense(); });
      settingsActions.Controls.Add(licenseButton); InitLicenseBadge();
      // The timer is created but not started here; FormClosing stops it and saves pkLicense if one
      // was loaded.
      pkTimer = new Timer { Interval = 500 }; pkTimer.Tick += delegate { RefreshLicenseState(); };
      FormClosing += delegate { pkTimer.Stop(); if (pkLicense != null) pkLicense.Save(); };
    }
    void ShowLicense() { ShowModernLicense(); }

    public void HoldForDemo(Tile tile) { demoHeld.Add(tile); }
    /// <summary>
    /// Demo mode holds with no licence, an inactive one, or a demo licence.
    /// </summary>
    bool DemoMode { get { return pkLicense == null || !pkLicense.Active || pkLicense.IsDemoLicense; } }
    /// <summary>
    /// In demo mode only the first six tiles by Index that have a camera may play; empty tiles do
    /// not count. With cameras at indices 0, 2, 3, 5, 6, 8 and 9, index 9 is refused.
    /// </summary>
    public bool CanShowCamera(Tile tile) { return pkLicense == null || DemoMode ? tiles.OrderBy(t => t.Index).Where(t => t.Camera != null).Take(6).Contains(tile) : true; }
    void ApplyDemoPresentation() {
      // grid.Tag records the demo state the grid was built for, so a licence change rebuilds it.
      if (grid != null && grid.Tag is bool && (bool)grid.Tag != DemoMode) Build();
      demoHeld.RemoveWhere(t => t.IsDisposed);
      // Called repeatedly, this swaps the active-tile hint between text and blank each second, so
      // it blinks.
      bool alternate = DateTime.UtcNow.Second % 2 == 0;
      foreach (var tile in tiles) {
        bool active = CanShowCamera(tile);
        if (!active) { HoldForDemo(tile); if (tile.Player != null) tile.Stop(); }
        else if (demoHeld.Remove(tile) && tile.Camera != null) { startQueue.Enqueue(tile); startTimer.Start(); }
        // The hint label is created once per tile and reused afterwards.
        if (tile.DemoHint == null) { tile.DemoHint = new Label { Dock = DockStyle.Bottom, Height = 19, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Accent, BackColor = Theme.Card, Font = new Font("Segoe UI", 8.0f), Visible = false }; tile.Controls.Add(tile.DemoHint); }
        tile.DemoHint.Visible = DemoMode && tile.Camera != null;
        tile.DemoHint.Text = active ? (alternate ? I18n.T("DEMO · maximal 6 Kameras") : " ") : I18n.T("DEMO · weitere Kameras benötigen eine Vollversion");
      }
    }
    void AddBufferSettings(FlowLayoutPanel section) {
      section.Controls.Add(new Label { Text = "Live-Puffer", AutoSize = true, Margin = new Padding(8, 12, 2, 0) });
      var buffer = new PkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155, Margin = new Padding(4) };
      int[] values = new[] { 0, 300, 500, 1000 }; buffer.Items.AddRange(new object[] { "Aus", "300 ms", "500 ms", "1000 ms" });
      // A stored value outside the list gives -1, which falls back to index 2 (500 ms). The
      // handler is attached later, so this setup does not trigger a save.
      buffer.SelectedIndex = Array.IndexOf(values, Config.BufferMilliseconds); if (buffer.SelectedIndex < 0) buffer.SelectedIndex = 2;
      section.Controls.Add(buffer);
      section.Controls.Add(new Label { Text = "Kleiner RAM-Puffer für Netzwerkstreams. Glättet Schwankungen, verzögert das Livebild leicht.\nMaximal 8 MB je Stream; USB und V380 verwenden ihren eigenen Datenweg.", AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(4, 6, 4, 12) });
      buffer.SelectedIndexChanged += delegate {
        Config.BufferMilliseconds = values[buffer.SelectedIndex]; Save();
        // USB and V380 cameras are skipped because they do not use the network cache.
        foreach (var tile in tiles.Where(t => t.Player != null && t.Camera != null && t.Camera.Kind != "USB" && t.Camera.Kind != "V380")) {
          // Invariant culture keeps a decimal point, so 300 ms gives "0.3" on any locale; 0 turns
          // caching off and gives "0".
          var p = tile.Player; string secs = (Config.BufferMilliseconds / 1000.0).ToString(CultureInfo.InvariantCulture);
          try { p.Command("set", "cache", Config.BufferMilliseconds == 0 ? "no" : "yes"); p.Command("set", "cache-secs", secs); p.Command("set", "demuxer-readahead-secs", secs); p.Command("set", "cache-pause-wait", secs); } catch {}
        }
      };
    }

    void InitVideoInteractions() {
      videoInputTimer = new Timer { Interval = 75 };
      videoInputTimer.Tick += delegate {
        // The loop runs over a copy, so changes to tiles while a request is handled do not break
        // enumeration.
        foreach (var tile in tiles.ToArray()) {
          var player = tile.Player; if (player == null) continue;
          // Clearing InputAction after reading it makes each request run only once.
          player.Poll(); string request = player.InputAction; player.InputAction = "";
          if (request == "pk-video-fullscreen") Zoom(tile);
          else if (request == "pk-exit-fullscreen" && videoFullscreen != null) videoFullscreen.Close();
        }
      };
      Shown += delegate { videoInputTimer.Start(); };
      FormClosing += delegate { videoInputTimer.Stop(); if (videoFullscreen != null) videoFullscreen.Close(); };
      FormClosed += delegate { videoInputTimer.Dispose(); };
    }
    void ToggleVideoFullscreen(Tile tile) {
      // A reference comparison decides whether this is a toggle-off. Closing the open form runs
      // its FormClosing, which clears videoFullscreen and zoomed.
      if (videoFullscreen != null) { bool same = zoomed == tile; videoFullscreen.Close(); if (same) return; }
      if (tile == null || tile.Camera == null) return;
      var host = new Form { Text = tile.Camera.Name, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Screen.FromControl(this).Bounds, BackColor = Color.Black, ShowInTaskbar = false, KeyPreview = true };
      // source is the tile's floating window when there is one; it is hidden while the tile is
      // away.
      var original = tile.Parent; var source = FloatingWindow(tile); videoFullscreen = host; zoomed = tile;
      if (original != null) original.Controls.Remove(tile);
      if (source != null) source.Hide();
      host.Controls.Add(tile); tile.Dock = DockStyle.Fill;
      host.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { host.Close(); e.Handled = true; } };
      host.FormClosing += delegate {
        host.Controls.Remove(tile);
        if (!tile.IsDisposed && source != null && !source.IsDisposed) { source.Controls.Add(tile); tile.Dock = DockStyle.Fill; source.Show(); }
        else if (!tile.IsDisposed && grid != null && !grid.IsDisposed) { grid.Controls.Add(tile, tile.Index % grid.ColumnCount, tile.Index / grid.ColumnCount); tile.Dock = DockStyle.Fill; }
        videoFullscreen = null; zoomed = null; if (!tile.IsDisposed) tile.SetHighQuality(false);
      };
      host.FormClosed += delegate { host.Dispose(); };
      // The fullscreen form copies the floating window's TopMost so it is not covered by it;
      // otherwise it is owned by this form.
      if (source != null) { host.TopMost = source.TopMost; host.Show(); } else host.Show(this);
      tile.SetHighQuality(true);
    }
    void ModernAction(Button button) {
      // A fixed 260×46 size keeps the action buttons uniform.
      button.AutoSize = false; button.Size = new Size(260, 46); button.MinimumSize = Size.Empty; button.Margin = new Padding(0, 0, 12, 12); button.Padding = new Padding(10, 0, 10, 0);
      button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(67, 67, 73); button.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 29, 33); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(105, 30, 35); button.BackColor = Color.FromArgb(39, 39, 44); button.ForeColor = Theme.Text; button.Cursor = Cursors.Hand;
      button.MouseEnter += delegate { button.FlatAppearance.BorderColor = Theme.Accent; };
      // Leaving restores the same grey border set above.
      button.MouseLeave += delegate { button.FlatAppearance.BorderColor = Color.FromArgb(67, 67, 73); };
    }
  }
}
