/*
 * Shows a filterable list of recorded photo and video files with a preview pane beside it. When
 * the form is first shown, it starts a 300 ms poll timer and scans the roots on a worker thread
 * into entries. ApplyFilter rebuilds the list from entries entirely in memory. Each selection
 * change runs ShowSelection, which previewGate serializes and generation supersedes, so only the
 * newest selection leaves a preview behind. Closing the form sets closingBrowser, bumps
 * generation, cancels the scan and disposes the player off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor {
  public sealed class MediaBrowser : Form {
    private readonly string[] roots;
    private readonly Camera[] cameras;
    private readonly string adapter;
    /// <summary>
    /// Called once per reload on the UI thread; the resulting set goes to MediaLibrary.Scan, which
    /// decides which entries come back marked Recording.
    /// </summary>
    private readonly Func<HashSet<string>> active;
    /// <summary>
    /// Replaced as a whole only by a successful reload; a failed or cancelled scan keeps the
    /// previous list.
    /// </summary>
    private List<MediaEntry> entries = new List<MediaEntry>();
    private readonly ListView list;
    private readonly PictureBox photo;
    private readonly Panel video;
    private readonly Label info;
    private readonly Label count;
    private readonly TextBox search;
    private readonly ComboBox cameraFilter;
    private readonly ComboBox typeFilter;
    /// <summary>
    /// The single live video preview; the timer polls it, and ShowSelection and FormClosing are the
    /// only places that replace it.
    /// </summary>
    private Player player;
    private readonly System.Windows.Forms.Timer timer;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    /// <summary>
    /// Lets only one ShowSelection at a time dispose or create the player and touch the preview
    /// controls.
    /// </summary>
    private readonly SemaphoreSlim previewGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Incremented by every selection change and by closing; a preview compares its snapshot after
    /// each await and quits once a newer one exists.
    /// </summary>
    private int generation;
    private bool closingBrowser;
    private bool loading;
    public MediaBrowser(string[] roots, Camera[] cameras, string adapter, Func<HashSet<string>> active) {
      this.roots = roots;
      this.cameras = cameras;
      this.adapter = adapter;
      this.active = active;
      Theme.Form(this);
      Text = "Medienübersicht · PK Camera Wall";
      ClientSize = new System.Drawing.Size(1100, 710);
      MinimumSize = new System.Drawing.Size(900, 600);
      StartPosition = FormStartPosition.CenterParent;
      var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(16, 12, 16, 8), BackColor = Theme.Card };
      cameraFilter = new PkComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
      cameraFilter.Items.Add("Alle Kameras");
      foreach (var camera in cameras) cameraFilter.Items.Add(camera);
      cameraFilter.SelectedIndex = 0;
      typeFilter = new PkComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
      typeFilter.Items.AddRange(new object[] { "Alle Medien", "Fotos", "Videos" });
      typeFilter.SelectedIndex = 0;
      search = new TextBox { Width = 210, AccessibleName = "Medien durchsuchen" };
      var refresh = Theme.Button("Aktualisieren", async (s, e) => await Reload());
      top.Controls.AddRange(new Control[] { cameraFilter, typeFilter, new Label { Text = "Suche", AutoSize = true, Margin = new Padding(6, 9, 6, 0) }, search, refresh });
      Controls.Add(top);
      // Size is set before SplitterDistance and the minimum panel sizes, so a 610-pixel splitter
      // with 400/280 minimums fits while the control is still undocked.
      var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1068, 570), SplitterDistance = 610, BackColor = Theme.Bg, Padding = new Padding(16), Panel1MinSize = 400, Panel2MinSize = 280 };
      list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, OwnerDraw = true };
      list.Columns.Add("Zeit", 145);
      list.Columns.Add("Kamera", 170);
      list.Columns.Add("Typ", 70);
      list.Columns.Add("Datei", 270);
      // The first three columns take 130+150+65 = 345 pixels, and 20 more are reserved; at a
      // client width of 665 the file column gets 300, never less than 100.
      list.Resize += delegate {
        if (list.Columns.Count == 4) {
          list.Columns[0].Width = 130;
          list.Columns[1].Width = 150;
          list.Columns[2].Width = 65;
          list.Columns[3].Width = Math.Max(100, list.ClientSize.Width - 365);
        }
      };
      list.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) {
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(45, 45, 50))) e.Graphics.FillRectangle(brush, e.Bounds);
        TextRenderer.DrawText(e.Graphics, I18n.T(e.Header.Text), Font, e.Bounds, Theme.Text, TextFormatFlags.VerticalCenter);
      };
      // Leaves DrawDefault false, so all cell painting happens in DrawSubItem.
      list.DrawItem += delegate(object sender, DrawListViewItemEventArgs e) { };
      list.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e) {
        // A selected row is filled dark red, and every other row uses the card colour.
        using (SolidBrush brush = new SolidBrush(e.Item.Selected ? Color.FromArgb(75, 28, 32) : Theme.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, new Rectangle(e.Bounds.X + 5, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
          Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
      };
      split.Panel1.Controls.Add(list);
      var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
      photo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
      video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = false };
      right.Controls.Add(photo); right.Controls.Add(video);
      info = new Label { Dock = DockStyle.Bottom, Height = 100, Padding = new Padding(10), ForeColor = Theme.Muted, Text = "Datei für die Vorschau auswählen." };
      right.Controls.Add(info);
      split.Panel2.Controls.Add(right);
      Controls.Add(split);
      split.BringToFront();
      var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 6, 12, 6), BackColor = Theme.Card };
      bottom.Controls.Add(Theme.Button("Datei öffnen", (s, e) => OpenSelected(false)));
      bottom.Controls.Add(Theme.Button("Ordner öffnen", (s, e) => OpenSelected(true)));
      count = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(18, 12, 4, 0) };
      bottom.Controls.Add(count);
      Controls.Add(bottom);
      cameraFilter.SelectedIndexChanged += (s, e) => ApplyFilter();
      typeFilter.SelectedIndexChanged += (s, e) => ApplyFilter();
      search.TextChanged += (s, e) => ApplyFilter();
      list.SelectedIndexChanged += async (s, e) => await ShowSelection();
      list.DoubleClick += (s, e) => OpenSelected(false);
      timer = new System.Windows.Forms.Timer { Interval = 300 };
      // Player.Poll runs on the UI thread because this is a Forms timer.
      timer.Tick += delegate { if (player != null) player.Poll(); };
      Shown += async (s, e) => { timer.Start(); await Reload(); };
      // Bumping generation and clearing player here makes any preview still awaiting bail out
      // instead of creating a new player.
      FormClosing += delegate { closingBrowser = true; generation++; cancel.Cancel(); timer.Stop(); Player old = player; player = null; if (old != null) Task.Run(() => old.Dispose()); };
      FormClosed += delegate { timer.Dispose(); if (photo.Image != null) { photo.Image.Dispose(); photo.Image = null; } cancel.Dispose(); };
    }
    private async Task Reload() {
      // Drops overlapping refresh requests instead of queuing them.
      if (loading) return;
      loading = true;
      count.Text = "Medien werden geladen …";
      try {
        HashSet<string> running = active();
        // The scan runs on the thread pool with the form's cancellation token, which FormClosing
        // triggers.
        List<MediaEntry> scanned = await Task.Run(() => MediaLibrary.Scan(roots, cameras, running, cancel.Token, 20000));
        // Results that arrive after closing has begun are discarded, leaving controls untouched.
        if (closingBrowser) return;
        entries = scanned;
        ApplyFilter();
      } catch (OperationCanceledException) {
      } catch {
        if (!closingBrowser) count.Text = "Medienordner nicht vollständig erreichbar.";
      } finally { loading = false; }
    }
    private void ApplyFilter() {
      // Skips rebuilding once closing has begun, because the filter events can still fire.
      if (list == null || closingBrowser) return;
      Camera camera = cameraFilter.SelectedItem as Camera;
      string cameraId = camera == null ? null : camera.Id;
      // Index 0 means no type filter; the strings must equal MediaEntry.Kind values.
      string kind = typeFilter.SelectedIndex == 1 ? "Fotos" : typeFilter.SelectedIndex == 2 ? "Videos" : null;
      string term = search.Text.Trim();
      // An empty term matches everything; otherwise either the file name or the camera name must
      // contain it, ignoring case. At most 2000 rows are shown, e.g. "2000 / 5400".
      var visible = entries.Where(e =>
        (cameraId == null || e.CameraId == cameraId) &&
        (kind == null || e.Kind == kind) &&
        (term == "" || Path.GetFileName(e.Path).IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
         e.CameraName.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)).Take(2000).ToArray();
      list.BeginUpdate();
      try {
        list.Items.Clear();
        // Tag carries the entry, so Selected can recover it from the row.
        foreach (var e in visible) list.Items.Add(new ListViewItem(new[] {
          e.CreatedUtc.ToLocalTime().ToString("g"), e.CameraName, I18n.T(e.Kind), Path.GetFileName(e.Path)}) { Tag = e });
      } finally { list.EndUpdate(); }
      count.Text = visible.Length + " / " + entries.Count + " " + I18n.T("Dateien");
    }
    private MediaEntry Selected { get { return list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as MediaEntry; } }
    private async Task ShowSelection() {
      // Incremented before waiting on the gate, so clicks queued behind the gate already know they
      // are stale.
      int generationAtStart = ++generation;
      MediaEntry item = Selected;
      Bitmap image = null;
      Func<Bitmap> imageJob = null;
      await previewGate.WaitAsync();
      try {
        {
          if (closingBrowser || generationAtStart != generation) return;
          Player old = player; player = null;
          // The old player is disposed on the pool thread and awaited; since that takes time,
          // generation is checked again afterwards.
          if (old != null) { await Task.Run(delegate { old.Dispose(); }); }
          if (closingBrowser || generationAtStart != generation) return;
          if (photo.Image != null) { photo.Image.Dispose(); photo.Image = null; }
          video.Visible = false; photo.Visible = true;
          if (item == null) { info.Text = "Datei für die Vorschau auswählen."; return; }
          // Size is in bytes, so 5242880 is shown as "5.0 MB".
          info.Text = item.CameraName + "\n" + item.CreatedUtc.ToLocalTime().ToString("g") + " · " + (item.Size / 1048576.0).ToString("0.0") + " MB\n" + Path.GetFileName(item.Path);
          // No preview is built for recordings still in progress; only the info text is shown.
          if (item.Recording) { info.Text += "\nAufnahme läuft noch."; return; }
          if (item.Kind == "Fotos") {
            if (imageJob == null) imageJob = delegate {
              using (Image source = Image.FromFile(item.Path)) {
                // The image is fitted into 900×700 without enlarging; 1920×1080 gives scale
                // 0.46875 and a 900×506 preview.
                double scale = Math.Min(900.0 / source.Width, 700.0 / source.Height); if (scale > 1) scale = 1;
                Bitmap preview = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
                using (Graphics g = Graphics.FromImage(preview)) g.DrawImage(source, new Rectangle(0, 0, preview.Width, preview.Height));
                return preview;
              }
            };
            image = await Task.Run(imageJob);
            // A preview finished after a newer selection or after closing is disposed instead of
            // shown.
            if (closingBrowser || generationAtStart != generation) { image.Dispose(); return; }
            photo.Image = image;
          } else {
            // The info label is raised again after the video panel so it stays visible above it.
            video.Visible = true; video.BringToFront(); info.BringToFront(); photo.Visible = false;
            player = new Player(video.Handle, adapter, false, false, false, "", 0, 0, false);
            // Loops the clip indefinitely until the next selection disposes the player.
            player.Command("set", "loop-file", "inf"); player.Load(item.Path);
          }
        }
      } catch { 
        // Any load or decode failure ends as this message, and the gate is still released in
        // finally.
        if (!closingBrowser) info.Text = "Vorschau nicht verfügbar. Datei kann extern geöffnet werden."; } finally {
        previewGate.Release();
      }
    }
    private void OpenSelected(bool folder) {
      MediaEntry item = Selected;
      // A missing file does nothing, and no message is shown.
      if (item == null || !File.Exists(item.Path)) return;
      // In folder mode the shell opens the containing directory instead of the file.
      try { MediaFiles.Open(folder ? Path.GetDirectoryName(item.Path) : item.Path); }
      catch { UiMessage.Show(this, "Datei oder Ordner konnte nicht geöffnet werden.", "Medienübersicht"); }
    }
  }
}
