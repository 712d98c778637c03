using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    /// <summary>Live view, photo, recording, pause (jobs 7, 14, 16, 17) on stream stand-ins.</summary>
    public class LiveTests
    {
        /// <summary>A stream stand-in on this port; the process is ended when the test ends.</summary>
        static Process Stream(int port)
        {
            var stand = Ui.StandIn("camera_stream.py", port.ToString());
            Ui.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; } }, 10, "the stream stand-in");
            return stand;
        }

        /// <summary>
        /// A shown wall over cameras of these addresses, each dropped on the next tile as the camera
        /// list's drag does, all playing; media go to a folder of the test's own.
        /// </summary>
        static List<Tile> Playing(out MainForm form, params string[] addresses)
        {
            var cameras = addresses.Select((a, i) => new Camera { Name = "Hof " + (i + 1), AllowCpu = true, Url = a }).ToArray();
            var saved = Ui.Saved(cameras); saved.Adapter = "Automatisch"; saved.MediaDirectory = Path.Combine(Store.Folder, "Medien");
            form = Ui.Start(saved);
            var tiles = Ui.Get<List<Tile>>(form, "tiles");
            for (int i = 0; i < cameras.Length; i++) form.Drop(i, "camera:" + cameras[i].Id);
            foreach (var tile in tiles.Take(cameras.Length))
                Ui.Until(() => tile.Status.Text == "Verbunden · CPU · 640×360", what: "the connected status, last: " + tile.LastStatus);
            return tiles.Take(cameras.Length).ToList();
        }

        static T Await<T>(object task, int seconds = 20)
        {
            var t = (Task<T>)task; Ui.Until(() => t.IsCompleted, seconds, "the task"); return t.Result;
        }

        static void Toggle(MainForm form, Tile tile) { var t = (Task)Ui.Call(form, "ToggleRecordingAsync", tile); Ui.Until(() => t.IsCompleted, what: "the recording toggle"); }

        static string Probe(string arguments)
        {
            var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return text.Trim();
        }

        [Fact]
        public void DroppedCameraPlaysInTile()
        {
            Ui.Run(() =>
            {
                var tile = Playing(out var form, Ui.Stream() + "/360p.ts")[0];
                var first = form.LastGpuFrame(tile);
                Ui.Until(() => form.LastGpuFrame(tile) > first, what: "a newer frame");
                Assert.False(tile.ShowingOutage);
            });
        }

        [Fact]
        public void StreamOutageShowsLastPictureAndRetriesUntilBack()
        {
            Ui.Run(() =>
            {
                int port = Ui.FreePort();
                var stand = Stream(port);
                var tile = Playing(out var form, "http://127.0.0.1:" + port + "/360p.ts")[0];
                Ui.Until(() => Ui.Get<Bitmap>(tile, "lastFrame") != null, what: "a cached picture");
                stand.Kill();
                Ui.Until(() => tile.ShowingOutage, what: "the outage frame");
                var outage = Ui.Get<OutageFrame>(tile, "outage");
                Assert.Same(Ui.Get<Bitmap>(tile, "lastFrame"), outage.Frame);
                Assert.Matches(@"^Verbindung unterbrochen · Neuer Versuch in \d+ s · Letztes Livebild \d\d:\d\d:\d\d$", tile.Status.Text);
                Stream(port);
                Ui.Until(() => tile.Status.Text == "Verbunden · CPU · 640×360" && !tile.ShowingOutage, 30, "the picture back, last: " + tile.LastStatus);
            });
        }

        [Fact]
        public void PhotoSavesCameraPixelsWithSidecar()
        {
            Ui.Run(() =>
            {
                var tile = Playing(out var form, Ui.Stream() + "/360p.ts")[0];
                var path = Await<string>(Ui.Call(form, "CapturePhoto", tile));
                Assert.Equal("Foto gespeichert: " + Path.GetFileName(path), Ui.Get<Label>(form, "footer").Text);
                using (var photo = new Bitmap(path))
                {
                    Assert.Equal(new Size(640, 360), photo.Size);
                    // testsrc2's colour bars, under its moving parts: mostly red in the left column, cyan in the right one.
                    Assert.InRange(Enumerable.Range(0, 360).Select(y => photo.GetPixel(40, y)).Count(c => c.R > 180 && c.G < 80 && c.B < 80), 240, 360);
                    Assert.InRange(Enumerable.Range(0, 360).Select(y => photo.GetPixel(600, y)).Count(c => c.R < 80 && c.G > 180 && c.B > 180), 240, 360);
                }
                var owner = MediaLibrary.Ownership(path);
                Assert.Equal(tile.Camera.Id, owner.CameraId);
                Assert.Equal("Fotos", owner.Kind);
                Assert.True(owner.Finalized);
            });
        }

        [Fact]
        public void RecordingStartsAndStopsIntoPlayableFile()
        {
            Ui.Run(() =>
            {
                var tile = Playing(out var form, Ui.Stream() + "/360p.ts")[0];
                var footer = Ui.Get<Label>(form, "footer");
                Toggle(form, tile);
                Assert.Equal("Aufnahme gestartet · Originalstream ohne Neukodierung", footer.Text);
                var session = tile.Recording; var bar = Ui.Get<Label>(tile, "recordingInfo");
                Assert.EndsWith(" ● REC", Ui.Get<TreeView>(form, "cameras").Nodes[0].Nodes[0].Text);
                Ui.Until(() => bar.Text.StartsWith("● REC · 00:00:0") && !bar.Text.Contains(" 0.0 MB") && !bar.Text.Contains("wird ermittelt"), what: "the REC bar with size and free space, last: " + bar.Text);
                Assert.False(MediaLibrary.Ownership(session.FilePath).Finalized);
                Toggle(form, tile);
                Assert.Null(tile.Recording);
                Assert.False(bar.Visible);
                Assert.Equal("Aufnahme gespeichert: " + Path.GetFileName(session.FilePath), footer.Text);
                Assert.Equal("h264,640,360", Probe("-select_streams v:0 -show_entries stream=codec_name,width,height -of csv=p=0 \"" + session.FilePath + "\""));
                Assert.True(MediaLibrary.Ownership(session.FilePath).Finalized);
            });
        }
    }
}
