using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class V380Tests
    {
        // V380Dialog always writes port 8800 into the address, so the stand-in listens there.
        const string Url = "v380://12345678:geheim@127.0.0.1:8800/12345678";

        static readonly List<string> output = new List<string>();

        /// <summary>The stand-in on 127.0.0.1:8800; its output lines gather in output.</summary>
        static Process Camera(string password = "geheim")
        {
            lock (output) output.Clear();
            var p = Ui.StandIn("v380_camera.py", "--host 127.0.0.1 --port 8800 --device-id 12345678 --user 12345678 --password " + password);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            p.BeginOutputReadLine();
            Ui.Until(() => { try { using (new TcpClient("127.0.0.1", 8800)) return true; } catch { return false; } }, 10, "the V380 stand-in");
            return p;
        }

        static void Type(Form dialog, string field, string text) => Ui.Get<TextBox>(dialog, field).Text = text;
        static Button ButtonOf(Form f, string text) => Ui.Find<Button>(f, b => b.Text == text);

        [Fact]
        public void SetupProbesTheCameraAndStoresThreeViewsOnOneAddress()
        {
            Ui.Run(() =>
            {
                Camera();
                var form = Ui.Start();
                var before = Ui.Get<List<Tile>>(form, "tiles")[0];
                Ui.InDialog<V380Dialog>(() => form.ConfigureV380(), dialog =>
                {
                    var status = Ui.Get<Label>(dialog, "status");
                    Type(dialog, "host", "127.0.0.1");
                    Type(dialog, "password", "falsch");
                    ButtonOf(dialog, "Verbindung prüfen").PerformClick();
                    Ui.Until(() => status.Text == "Lokales V380-Gerätepasswort abgelehnt (1012).", what: "the refusal, not " + status.Text);
                    Type(dialog, "password", "geheim");
                    ButtonOf(dialog, "Verbindung prüfen").PerformClick();
                    Ui.Until(() => status.Text.StartsWith("OK · lokaler Kamerazugang bestätigt · Protokoll "), what: "the probe, not " + status.Text);
                    ButtonOf(dialog, "Drei Ansichten übernehmen").PerformClick();
                });
                var views = Store.Load().Cameras;
                Assert.Equal(new[] { "Halle Eingang · oben", "Halle Eingang · Mitte", "Halle Eingang · unten" }, views.Select(c => c.Name));
                Assert.All(views, c => Assert.Equal(Url, c.Url));
                Assert.Equal(new[] { 0, 1, 2 }, views.Select(c => c.CropIndex));
                var names = Ui.Get<TreeView>(form, "cameras").Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).Select(n => n.Text);
                Assert.Equal(3, names.Count(n => n.StartsWith("Halle Eingang")));
                Assert.NotSame(before, Ui.Get<List<Tile>>(form, "tiles")[0]);
            });
        }

        [Fact]
        public void TheDialogRefusesAHostNameAndANonNumericIdAndClosingItStoresNothing()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start();
                Ui.InDialog<V380Dialog>(() => form.ConfigureV380(), dialog =>
                {
                    var status = Ui.Get<Label>(dialog, "status");
                    Type(dialog, "host", "kamera.local");
                    ButtonOf(dialog, "Verbindung prüfen").PerformClick();
                    Ui.Until(() => status.Text == "IP, Geräte-ID und Zugang prüfen.", what: "the hint, not " + status.Text);
                    Type(dialog, "host", "127.0.0.1");
                    Type(dialog, "id", "1234x");
                    ButtonOf(dialog, "Drei Ansichten übernehmen").PerformClick();
                    Assert.Equal("Gültige IP-Adresse und numerische Geräte-ID eingeben.", status.Text);
                    Assert.True(dialog.Visible);
                    dialog.Close();
                });
                Assert.Empty(form.Config.Cameras);
            });
        }

        [Fact]
        public void DoubleClickOnAV380ViewReopensItsDialogPrefilledWithTheEscapedPassword()
        {
            Ui.Run(() =>
            {
                const string url = "v380://12345678:ge%3Ah%40im@127.0.0.1:8800/12345678";
                Camera("ge:h@im");
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Halle Eingang · oben", Kind = "V380", Url = url, CropRows = 3 }));
                var tree = Ui.Get<TreeView>(form, "cameras");
                var node = tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).Single();
                Ui.InDialog<V380Dialog>(() => Ui.Call(tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0)), dialog =>
                {
                    Assert.Equal(new[] { "127.0.0.1", "12345678", "12345678", "ge:h@im" }, new[] { "host", "id", "user", "password" }.Select(f => Ui.Get<TextBox>(dialog, f).Text));
                    var status = Ui.Get<Label>(dialog, "status");
                    ButtonOf(dialog, "Verbindung prüfen").PerformClick();
                    Ui.Until(() => status.Text.StartsWith("OK · "), what: "the probe, not " + status.Text);
                    ButtonOf(dialog, "Drei Ansichten übernehmen").PerformClick();
                });
                Assert.Equal(new[] { url, url, url }, Store.Load().Cameras.Select(c => c.Url));
            });
        }

        /// <summary>A shown wall whose first three tiles play the three views of Url, as a user drops them there.</summary>
        static MainForm Wall(out List<Tile> tiles)
        {
            var saved = Ui.Saved(Enumerable.Range(0, 3).Select(i => new Camera { Name = "Halle Eingang · " + i, Kind = "V380", Url = Url, CropRows = 3, CropIndex = i }).ToArray());
            saved.MediaDirectory = System.IO.Path.Combine(Store.Folder, "Medien");
            var form = Ui.Start(saved);
            for (int i = 0; i < 3; i++) form.Drop(i, "camera:" + form.Config.Cameras[i].Id);
            tiles = Ui.Get<List<Tile>>(form, "tiles");
            return form;
        }

        [Fact]
        public void ThreeViewsPlayTheirThirdsFromOneSharedSession()
        {
            Ui.Run(() =>
            {
                Camera();
                var form = Wall(out var tiles);
                for (int i = 0; i < 3; i++)
                {
                    var tile = tiles[i];
                    Ui.Until(() => tile.LastStatus.StartsWith("GPU · d3d11va · "), 30, "view " + i + ", not " + tile.LastStatus);
                    Assert.EndsWith(" · Ausschnitt " + (i + 1), tile.LastStatus);
                    // The stand-in's bottom band is dark blue, the two above it are test patterns.
                    using (var picture = form.CaptureFrame(tile, true))
                    {
                        Assert.Equal(new System.Drawing.Size(480, 90), picture.Size);
                        var pixels = Enumerable.Range(0, 30 * 30).Select(n => picture.GetPixel(n % 30 * 16, n / 30 * 3)).ToList();
                        Assert.Equal(i == 2, pixels.Sum(c => c.B) > 2 * pixels.Sum(c => c.R));
                    }
                }
                Assert.Equal(1, form.GpuDecoderCount);
                Assert.StartsWith("Shared V380 camera connections: 1;", V380Hub.Diagnostic());
            });
        }

        [Fact]
        public void PtzOnAV380TileSendsJoystickPulsesEachFollowedByAStop()
        {
            Ui.Run(() =>
            {
                Camera();
                var form = Wall(out var tiles);
                Ui.Until(() => tiles[0].LastStatus.StartsWith("GPU · d3d11va"), 30, "the live view");
                Ui.InDialog<PtzDialog>(() => Ui.Find<Button>(tiles[0], b => b.AccessibleName == "PTZ").PerformClick(), dialog =>
                {
                    Assert.Equal("V380Pro · beweglicher Kamerakopf", Ui.Get<Label>(dialog, "status").Text);
                    var pad = Ui.Get<PtzJoystick>(dialog, "pad");
                    Ui.Call(pad, "OnKeyDown", new KeyEventArgs(Keys.Right));
                    Ui.Until(() => Moves().Count(m => m == "right") >= 2, what: "two pulses to the right");
                    Ui.Call(pad, "OnKeyUp", new KeyEventArgs(Keys.Right));
                    dialog.Close();
                });
                Ui.Until(() => Moves().Last() == "stop", what: "the stop");
                var moves = Moves();
                Assert.Equal("right", moves[0]);
                Assert.All(moves.Select((m, i) => m == "right" ? moves[i + 1] : "stop"), m => Assert.Equal("stop", m));
            });
        }

        [Fact]
        public void ARefusedPasswordShowsAsAccessFaultFreesTheSessionAndPtzSaysItsCommandFailed()
        {
            Ui.Run(() =>
            {
                Camera("anders");
                var form = Wall(out var tiles);
                Ui.Until(() => tiles[0].Status.Text == "Zugang prüfen · Neuer Versuch in 3 s", what: "the access fault, not " + tiles[0].Status.Text);
                Assert.StartsWith("Shared V380 camera connections: 0;", V380Hub.Diagnostic());
                Ui.InDialog<PtzDialog>(() => Ui.Find<Button>(tiles[0], b => b.AccessibleName == "PTZ").PerformClick(), dialog =>
                {
                    var status = Ui.Get<Label>(dialog, "status");
                    Ui.Call(Ui.Get<PtzJoystick>(dialog, "pad"), "OnKeyDown", new KeyEventArgs(Keys.Up));
                    Ui.Until(() => status.Text != "V380Pro · beweglicher Kamerakopf" && status.Text != "Steuerung …", what: "the failed pulse");
                    Assert.Equal("PTZ-Befehl wurde nicht bestätigt.", status.Text);
                    dialog.Close();
                });
                Assert.Empty(Moves());
            });
        }

        [Fact]
        public void RecordingAV380ViewWritesAPlayableMp4OfItsThirdAndGivesBackTheSharedSource()
        {
            Ui.Run(() =>
            {
                Camera();
                var form = Wall(out var tiles);
                Ui.Until(() => tiles[0].LastStatus.StartsWith("GPU · d3d11va"), 30, "the live view");
                var rec = Ui.Find<Button>(tiles[0], b => b.AccessibleName == "REC");
                rec.PerformClick();
                var footer = Ui.Get<Label>(form, "footer");
                Assert.Equal("Aufnahme gestartet · GPU-Aufnahme", footer.Text);
                var session = tiles[0].Recording;
                // The stand-in sends 25 frames a second: two seconds' worth, then stop.
                Ui.Until(() => session.Frames > 50, 30, "frames, not " + session.Frames + " " + session.Diagnostic);
                rec.PerformClick();
                Ui.Until(() => footer.Text == "Aufnahme gespeichert: " + System.IO.Path.GetFileName(session.FilePath), 30, "the saved notice, not " + footer.Text);
                Assert.EndsWith(".mp4", session.FilePath);
                // The top third of the stand-in's 1280x720 picture.
                var probed = LiveTests.Probe("-count_frames -select_streams v:0 -show_entries stream=codec_name,width,height,nb_read_frames -of csv=p=0 \"" + session.FilePath + "\"").Split(',');
                Assert.Equal(new[] { "h264", "1280", "240" }, probed.Take(3));
                Assert.True(int.Parse(probed[3]) > 25, "more than a second of frames, not " + probed[3]);
                Assert.True(MediaLibrary.Ownership(session.FilePath).Finalized);
                foreach (var t in tiles) t.Stop();
                Assert.StartsWith("Shared V380 camera connections: 0;", V380Hub.Diagnostic());
            });
        }

        /// <summary>The stand-in's pan/tilt commands in order, e.g. "right", "stop".</summary>
        static List<string> Moves()
        {
            lock (output) return output.Where(l => l.Contains(" PTZ ")).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3]).ToList();
        }
    }
}
