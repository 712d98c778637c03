/*
 * Opens a window that plays one stream address with the given decode options so the user can check
 * it before saving. The player is created only once the form is shown, using the adapter and
 * buffer length from the stored settings. A 250 ms timer then polls it and reports either the
 * picture size and decode path or a failure. Settings are read but never saved. The player is
 * released on timeout, on closing or on disposal, whichever comes first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaLor
{
    /// <summary>Lightweight test surface. It never writes settings and never changes monitoring state.</summary>
    public sealed class CameraPreview : Form
    {
        private Panel surface;
        private Label state;
        private Player player;
        private Timer tick;
        private DateTime started;
        /// <summary>
        /// The constructor arguments are only stored here; they reach the player when the form is
        /// first shown.
        /// </summary>
        private readonly string address, kind, usbOptions;
        private readonly bool allowCpu;
        private readonly int rotation;

        public CameraPreview(string url, string type, bool cpu, string options, int rotate)
        {
            address = url; kind = type; allowCpu = cpu; usbOptions = options; rotation = rotate;
            Theme.Form(this);
            Text = "Einstellungen testen · Kamera-Vorschau";
            ClientSize = new Size(800, 510); MinimumSize = new Size(480, 340);
            StartPosition = FormStartPosition.CenterParent;
            surface = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            state = new Label { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(12, 8, 12, 0),
                ForeColor = Theme.Muted, Text = "Verbindung wird geprüft …" };
            var close = Theme.Button("Vorschau schließen", (s, e) => Close()); close.Dock = DockStyle.Bottom;
            Controls.Add(surface); Controls.Add(state); Controls.Add(close);
            tick = new Timer { Interval = 250 };
            tick.Tick += (s, e) => PollPreview();
            // The player is created in Shown, so it starts only once the window is on screen. If
            // Load throws after the player was constructed, the player stays assigned but the
            // timer never starts, and FormClosing still disposes it.
            Shown += (s, e) =>
            {
                try
                {
                    Settings current = Store.Load();
                    player = new Player(surface.Handle, current.Adapter, allowCpu, kind == "USB", false,
                        usbOptions, rotation, current.BufferMilliseconds);
                    // started is taken in UTC just before loading, so the 20-second limit in
                    // PollPreview counts from the load call and ignores daylight-saving shifts.
                    started = DateTime.UtcNow; player.Load(address); tick.Start();
                }
                catch
                {
                    state.ForeColor = Theme.Warn;
                    state.Text = "Verbindung konnte nicht gestartet werden. Adresse, Zugang und GPU-Auswahl prüfen.";
                }
            };
            FormClosing += (s, e) => { tick.Stop(); if (player != null) { player.Dispose(); player = null; } };
        }

        private void PollPreview()
        {
            // player is null before Shown succeeds and after a timeout has released it; in both
            // cases there is nothing to poll.
            if (player == null) return;
            player.Poll();
            // After the first picture the timer keeps running, so this label is refreshed every
            // 250 ms with the current size and decode path. The 20-second limit no longer applies.
            if (player.HasPicture)
            {
                state.ForeColor = Theme.Text;
                state.Text = "Verbindung erfolgreich · " + player.Get("video-params/w") + " × " +
                    player.Get("video-params/h") + " · " + (player.Hardware ? "GPU · " +
                    player.Get("hwdec-current") : player.Raw ? "USB · GPU-Ausgabe" : "CPU-Dekodierung") +
                    "\nDiese Vorschau speichert keine Änderungen.";
                return;
            }
            // Either the player reports that the stream ended, or 20 s passed without a picture.
            // The timer is then stopped and the player released, so the failure text stays on
            // screen.
            if (player.Ended || DateTime.UtcNow - started > TimeSpan.FromSeconds(20))
            {
                state.ForeColor = Theme.Warn;
                state.Text = "Kein Kamerabild. Stream-Adresse, Zugangsdaten und ONVIF-Profil prüfen.";
                tick.Stop(); player.Dispose(); player = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (tick != null) tick.Dispose(); if (player != null) { player.Dispose(); player = null; } }
            base.Dispose(disposing);
        }
    }
}
