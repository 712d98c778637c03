/*
 * Clears old recordings under an age or size limit, keeps per-tile recording info current, and
 * shows a dialog for picking a discovered camera. Retention runs once with true as its second
 * argument to get a report, then runs again with false only if the user confirms. Recording
 * metrics are sampled at most every five seconds. The metricsBusy and nextMetricsUtc fields gate
 * that sampling, and the work runs off the UI thread before the results are handed back to the
 * tiles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Management;
using SharpDX.DXGI;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace CalsaLor
{
    public partial class MainForm : Form
    {
        async void ApplyStoragePolicy()
        {
            var policy = Proposed();
            policy.Enabled = true;

            // When both limits are zero, no limit is set, so the user is asked to set one and
            // nothing runs.
            if (policy.Days == 0 && policy.MaxGB == 0)
            {
                Notice("Bitte eine Alters- oder Speichergrenze einstellen.");
                return;
            }

            var report = await RunRetention(policy, true, true);
            // A null report, an error or zero matching files means there is nothing to confirm, so
            // no prompt is shown.
            if (report == null || report.Error != "" || report.Files == 0) return;

            if (UiMessage.Show(settingsWindow, "Diese App-Dateien dauerhaft löschen?\n" + report, "Speicherbegrenzung", MessageBoxButtons.YesNo) == DialogResult.Yes)
                await RunRetention(policy, false, true);
        }

        async void RecordingTick()
        {
            foreach (var tile in tiles) tile.UpdateRecordingInfo();

            // RecordingTick is async void and can fire again while a sample is still awaited, so
            // metricsBusy stops samples from overlapping.
            if (!metricsBusy && DateTime.UtcNow >= nextMetricsUtc)
                await SampleRecordingMetrics();
        }

        async Task SampleRecordingMetrics()
        {
            // The tiles and their sessions are copied on the UI thread so the background task
            // never reads the tiles list.
            var active = tiles.Where(t => t.Recording != null).Select(t => new { Tile = t, Session = t.Recording }).ToArray();
            // The next time is set before the empty check, so a wall with no recordings is also
            // checked only every five seconds.
            nextMetricsUtc = DateTime.UtcNow.AddSeconds(5);
            if (active.Length == 0) return;

            metricsBusy = true;
            try
            {
                var results = await Task.Run(() =>
                {
                    // Free space is cached per drive root, ignoring case, so "C:\" and "c:\" share
                    // one DriveInfo query.
                    var free = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    return active.Select(item =>
                    {
                        long bytes = 0;
                        // If the lookup throws, FreeBytes stays -1 and Bytes stays 0 or the size
                        // already read.
                        long freeBytes = -1;
                        try
                        {
                            var file = new FileInfo(item.Session.FilePath);
                            if (file.Exists) bytes = file.Length;
                            var root = Path.GetPathRoot(file.FullName);
                            long known;
                            if (free.TryGetValue(root, out known)) freeBytes = known;
                            else
                            {
                                freeBytes = new DriveInfo(root).AvailableFreeSpace;
                                free[root] = freeBytes;
                            }
                        }
                        catch { }
                        return new { item.Tile, item.Session, Metrics = new RecordingMetrics() { Bytes = bytes, FreeBytes = freeBytes } };
                    }).ToArray();
                });

                // The form may have started closing during the background work, so results are
                // dropped then.
                if (closing || IsDisposed) return;

                foreach (var r in results)
                    if (!r.Tile.IsDisposed) r.Tile.SetRecordingMetrics(r.Session, r.Metrics);
            }
            finally
            {
                metricsBusy = false;
            }
        }
    }
    public class DiscoveryDialog : Form
    {
        public FoundCamera Selected;
        ListBox list;
        public DiscoveryDialog(List<FoundCamera> found)
        {
            Theme.Form(this);
            Text = "Gefundene Kameras";
            Size = new Size(750, 440);
            StartPosition = FormStartPosition.CenterParent;
            var info = new Label() { Text = found.Count + " Geräte gefunden. Gerät auswählen und hinzufügen. Für ONVIF ggf. Zugangsdaten eingeben.", Dock = DockStyle.Top, Height = 45, Padding = new Padding(10) };
            list = new ListBox() { Dock = DockStyle.Fill, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.None };
            foreach (var f in found) list.Items.Add(f);
            // With nothing selected the dialog stays open.
            var add = Theme.Button("Ausgewählte Kamera hinzufügen", (s, e) => { Selected = list.SelectedItem as FoundCamera; if (Selected != null) { DialogResult = DialogResult.OK; Close(); } });
            add.Dock = DockStyle.Bottom;
            // The list is added first so it docks last and fills the space left between the label
            // and the button.
            Controls.Add(list); Controls.Add(info); Controls.Add(add);
        }
    }
}
