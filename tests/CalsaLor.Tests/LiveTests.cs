/*
 * Runs the live wall end to end: each test saves cameras, starts the main form, drops cameras onto
 * tiles and then checks status texts, footer notices, private tile fields and the files written to
 * disk. Playing is the shared setup and returns only after every dropped tile shows a GPU-decoded
 * connection. Stream starts a local stream process from camera_stream.py and waits for its port.
 * Await and Toggle call private form methods by name and poll the returned task with Ui.Until
 * until it completes. Probe asks ffprobe about written files, and MediaLibrary.Ownership reads
 * back which camera owns a file and whether it is finalized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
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
            // The port is the script's only argument, and the process is returned so a test can
            // kill it to cut the stream.
            var stand = Ui.StandIn("camera_stream.py", port.ToString());
            // Waits until the port accepts connections on loopback, so a tile opened right
            // afterwards does not fail on a stream that is not up yet.
            Ui.Listening("127.0.0.1", port);
            return stand;
        }

        /// <summary>
        /// A shown wall over cameras of these addresses, each dropped on the next tile as the camera
        /// list's drag does, all playing; media go to a folder of the test's own.
        /// </summary>
        static List<Tile> Playing(out MainForm form, params string[] addresses) { return Playing(out form, addresses.Select(a => new Camera { Url = a }).ToArray()); }

        /// <summary>
        /// Any Name already set on the passed cameras is overwritten: the first becomes "Hof 1",
        /// the second "Hof 2", and so on.
        /// </summary>
        static List<Tile> Playing(out MainForm form, params Camera[] cameras)
        {
            for (int i = 0; i < cameras.Length; i++) cameras[i].Name = "Hof " + (i + 1);
            // Photos and recordings go under Store.Folder, so file counts and paths in one test
            // are not mixed with files from another.
            var saved = Ui.Saved(cameras); saved.MediaDirectory = Path.Combine(Store.Folder, "Medien");
            form = Ui.Start(saved);
            var tiles = Ui.Get<List<Tile>>(form, "tiles");
            // Camera i goes onto tile i through the same "camera:" + Id payload that a drag from
            // the camera list produces.
            for (int i = 0; i < cameras.Length; i++) form.Drop(i, "camera:" + cameras[i].Id);
            // Only the tiles that received a camera are awaited; a tile that connects only through
            // CPU decoding, or never connects, makes Ui.Until fail here.
            foreach (var tile in tiles.Take(cameras.Length))
                Ui.Until(() => tile.Status.Text.StartsWith("Verbunden · GPU · "), what: "the connected status");
            // The tiles come back in drop order, so index 0 always holds the first camera passed
            // in.
            return tiles.Take(cameras.Length).ToList();
        }

        /// <summary>
        /// The cast throws if the method returned a task of another result type; once the task is
        /// done, a faulted task throws from Result.
        /// </summary>
        static T Await<T>(object task)
        {
            var t = (Task<T>)task; Ui.Until(() => t.IsCompleted, what: "the task"); return t.Result;
        }

        /// <summary>
        /// ToggleRecordingAsync starts a recording when the tile has none and stops it when it has
        /// one, so two calls make one full recording.
        /// </summary>
        static void Toggle(MainForm form, Tile tile) { var t = (Task)Ui.Call(form, "ToggleRecordingAsync", tile); Ui.Until(() => t.IsCompleted, what: "the recording toggle"); }

        internal static string Probe(string arguments)
        {
            // The "-v error" prefix keeps ffprobe quiet except for errors, so standard output
            // holds only the requested fields.
            var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read to its end before WaitForExit, so a full pipe cannot stall
            // the process; Trim drops the trailing newline so results compare exactly, for example
            // "h264,640,360".
            var text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return text.Trim();
        }

        [Fact]
        public void DroppedCameraPlaysInTile()
        {
            Ui.Run(() =>
            {
                var tile = Playing(out var form, Ui.Stream() + "/360p.ts")[0];
                Assert.Equal("Verbunden · GPU · 640×360", tile.Status.Text);
                // LastStatus names the decoder, d3d11va, while the visible status shows only GPU
                // and the size.
                Assert.Equal("GPU · d3d11va · 640×360", tile.LastStatus);
                var first = form.LastGpuFrame(tile);
                // A frame count that keeps rising shows the picture is still updating after the
                // first frame, not stuck on one picture.
                Ui.Until(() => form.LastGpuFrame(tile) > first, what: "a newer frame");
                Assert.False(tile.ShowingOutage);
            });
        }

        [Fact]
        public void StreamOutageShowsLastPictureAndRetriesUntilBack()
        {
            Ui.Run(() =>
            {
                // The test keeps the port so that a second stream process can be started on the
                // same address after the first one is killed.
                int port = Ui.FreePort();
                var stand = Stream(port);
                var tile = Playing(out var form, "http://127.0.0.1:" + port + "/360p.ts")[0];
                // A cached picture has to exist before the stream is cut, or the outage frame
                // would have nothing to show.
                Ui.Until(() => Ui.Get<Bitmap>(tile, "lastFrame") != null, what: "a cached picture");
                stand.Kill();
                Ui.Until(() => tile.ShowingOutage, what: "the outage frame");
                var outage = Ui.Get<OutageFrame>(tile, "outage");
                // Assert.Same requires the exact Bitmap instance that the tile cached, not merely
                // an equal copy.
                Assert.Same(Ui.Get<Bitmap>(tile, "lastFrame"), outage.Frame);
                // The hint before it comes from the player's log text (ConnectionHint), which varies.
                Assert.Matches(@" · Neuer Versuch in \d+ s · Letztes Livebild \d\d:\d\d:\d\d$", tile.Status.Text);
                // The restarted process is not kept; the tile has to find the stream again through
                // its own retries.
                Stream(port);
                // The 30 second limit leaves room for the retry wait that the status announced.
                Ui.Until(() => tile.Status.Text == "Verbunden · GPU · 640×360" && !tile.ShowingOutage, 30, "the picture back");
            });
        }

        [Fact]
        public void PhotoSavesCameraPixelsWithSidecar()
        {
            Ui.Run(() =>
            {
                var tile = Playing(out var form, Ui.Stream() + "/360p.ts")[0];
                // CapturePhoto returns a Task<string> that completes with the full path of the
                // saved image.
                var path = Await<string>(Ui.Call(form, "CapturePhoto", tile));
                // The footer shows only the file name, not the folder.
                Assert.Equal("Foto gespeichert: " + Path.GetFileName(path), Ui.Get<Label>(form, "footer").Text);
                using (var photo = new Bitmap(path))
                {
                    // 640×360 equals the stream size, so the photo holds camera pixels and not the
                    // tile's scaled view.
                    Assert.Equal(new Size(640, 360), photo.Size);
                    // testsrc2's colour bars, under its moving parts: mostly red in the left column, cyan in the right one.
                    Assert.InRange(Enumerable.Range(0, 360).Select(y => photo.GetPixel(40, y)).Count(c => c.R > 180 && c.G < 80 && c.B < 80), 240, 360);
                    // Counts cyan pixels in column 600; the range 240 to 360 of 360 rows lets up
                    // to a third of the column be covered by moving parts.
                    Assert.InRange(Enumerable.Range(0, 360).Select(y => photo.GetPixel(600, y)).Count(c => c.R < 80 && c.G > 180 && c.B > 180), 240, 360);
                }
                // Ownership reads the photo's sidecar, which records the camera id, the kind
                // "Fotos" and whether the file is final.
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
                // The footer is checked right after the toggle task completes, so the start notice
                // must already be set by then.
                Assert.Equal("Aufnahme gestartet · Originalstream ohne Neukodierung", footer.Text);
                var session = tile.Recording; var bar = Ui.Get<Label>(tile, "recordingInfo");
                // The first camera node under the first tree node gets " ● REC" appended while its
                // camera records.
                Assert.EndsWith(" ● REC", Ui.Get<TreeView>(form, "cameras").Nodes[0].Nodes[0].Text);
                // "00:00:0" limits the elapsed time to under ten seconds; the wait also needs a
                // nonzero size and free space that is no longer being determined.
                Ui.Until(() => bar.Text.StartsWith("● REC · 00:00:0") && !bar.Text.Contains(" 0.0 MB") && !bar.Text.Contains("wird ermittelt"), what: "the REC bar with size and free space");
                // A running recording is not finalized; it becomes final only once stopped, as
                // checked after the second toggle.
                Assert.False(MediaLibrary.Ownership(session.FilePath).Finalized);
                Toggle(form, tile);
                // Stopping clears Recording, so session keeps the path for the checks that follow.
                Assert.Null(tile.Recording);
                Assert.False(bar.Visible);
                Assert.Equal("Aufnahme gespeichert: " + Path.GetFileName(session.FilePath), footer.Text);
                // The first video stream must be readable as H.264 at the camera's 640×360.
                Assert.Equal("h264,640,360", Probe("-select_streams v:0 -show_entries stream=codec_name,width,height -of csv=p=0 \"" + session.FilePath + "\""));
                Assert.True(MediaLibrary.Ownership(session.FilePath).Finalized);
            });
        }

        [Fact]
        public void TwoRecordingsAtOnceBothStopIntoFinalizedFiles()
        {
            Ui.Run(() =>
            {
                var tiles = Playing(out var form, Ui.Stream() + "/360p.ts", Ui.Stream() + "/360p.ts");
                var notices = new List<string>(); var footer = Ui.Get<Label>(form, "footer");
                // Both saved notices land in the same footer, and the second replaces the first,
                // so every text is collected instead of reading the label once.
                footer.TextChanged += (s, e) => notices.Add(footer.Text);
                // PerformClick does not wait for the toggle task, so both recordings may start at
                // once and Ui.Until then waits for both.
                foreach (var tile in tiles) Ui.Get<Button>(tile, "recordButton").PerformClick();
                Ui.Until(() => tiles.All(t => t.Recording != null), what: "both recordings");
                // The process ids are taken while Recording is set, because stopping clears it.
                var sessions = tiles.Select(t => t.Recording).ToList(); var ids = sessions.Select(s => s.ProcessId).ToList();
                // Stopping only after both files hold data keeps the finalization check from
                // running on empty files.
                Ui.Until(() => sessions.All(s => File.Exists(s.FilePath) && new FileInfo(s.FilePath).Length > 0), what: "recorded data");
                foreach (var tile in tiles) Ui.Get<Button>(tile, "recordButton").PerformClick();
                foreach (var session in sessions)
                {
                    Ui.Until(() => notices.Contains("Aufnahme gespeichert: " + Path.GetFileName(session.FilePath)), what: "the saved notice of " + session.FilePath);
                    Assert.True(MediaLibrary.Ownership(session.FilePath).Finalized);
                }
                // GetProcessById throws ArgumentException when no process has that id, so both
                // recorder processes must have exited.
                Assert.All(ids, id => Assert.Throws<ArgumentException>(() => Process.GetProcessById(id)));
            });
        }

        [Fact]
        public void RecorderThatExitsIsNoticedAndStopped()
        {
            Ui.Run(() =>
            {
                var tile = Playing(out var form, Ui.Stream() + "/360p.ts")[0];
                var notices = new List<string>(); var footer = Ui.Get<Label>(form, "footer");
                Toggle(form, tile);
                var session = tile.Recording;
                Ui.Until(() => File.Exists(session.FilePath) && new FileInfo(session.FilePath).Length > 0, what: "recorded data");
                // The handler is attached only after data exists, so the collected notices all
                // come from after the kill.
                footer.TextChanged += (s, e) => notices.Add(footer.Text);
                // The recorder process is ended from outside, as a crash would end it, not through
                // the record button.
                Process.GetProcessById(session.ProcessId).Kill();
                Ui.Until(() => tile.Recording == null, 10, "the recording stopped");
                Ui.Until(() => notices.Contains("Aufnahme gespeichert: " + Path.GetFileName(session.FilePath)), what: "the saved notice");
                // Besides the saved notice, an unexpected end posts its own warning in the footer.
                Assert.Contains("Aufnahme beendet. Speicher und Kameraverbindung prüfen.", notices);
                Assert.True(MediaLibrary.Ownership(session.FilePath).Finalized);
                // Losing the recorder does not take the live player down with it.
                Assert.NotNull(tile.Player);
            });
        }

        [Fact]
        public void PausedLiveViewKeepsRecordingTileRecording()
        {
            Ui.Run(() =>
            {
                var tiles = Playing(out var form, Ui.Stream() + "/360p.ts", Ui.Stream() + "/360p.ts");
                Toggle(form, tiles[0]);
                var pause = Ui.Find<Button>(form, b => b.Text == "Live pausieren / weiter");
                // The single pause button stops live view for the whole wall.
                pause.PerformClick();
                // A tile without a recording drops its player entirely.
                Assert.Null(tiles[1].Player);
                Assert.Equal("Pausiert · keine aktive Videoverbindung", tiles[1].Status.Text);
                // The recording tile keeps its connection and only hides the live view, as the
                // status text says.
                Assert.Equal("Live pausiert · Aufnahme läuft weiter", tiles[0].Status.Text);
                Ui.Until(() => Ui.Get<Label>(form, "footer").Text.StartsWith("PAUSIERT   ·   3 × 2 Felder"), what: "the paused footer");
                var file = new FileInfo(tiles[0].Recording.FilePath); long size = file.Length;
                // FileInfo caches Length, so Refresh is needed on every poll to see the file grow.
                Ui.Until(() => { file.Refresh(); return file.Length > size; }, what: "the recording growing");
                Assert.False(tiles[0].Recording.HasExited);
                // A second click resumes live view.
                pause.PerformClick();
                Ui.Until(() => tiles[1].Status.Text == "Verbunden · GPU · 640×360", what: "tile 2 back");
                // The recording tile's video surface is shown again after resuming, and its
                // recording is still set.
                Assert.True(tiles[0].Surface.Visible);
                Assert.NotNull(tiles[0].Recording);
            });
        }

        [Fact]
        public void RotationIsWrittenIntoMp4TrackHeader()
        {
            Ui.Run(() =>
            {
                var path = Path.Combine(Store.Folder, "clip.mp4");
                // Makes a one second 320×180 H.264 clip at 10 frames per second from testsrc2; -y
                // overwrites a leftover file.
                Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc2=size=320x180:rate=10 -t 1 -c:v libx264 -y \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
                MediaFiles.SetMovieRotation(path, 90);
                // The 90 passed to SetMovieRotation reads back as -90 in ffprobe's rotation side
                // data.
                Assert.Equal("-90", Probe("-select_streams v:0 -show_entries stream_side_data=rotation -of csv=p=0 \"" + path + "\""));
            });
        }

        [Fact]
        public void PhotoOfTurnedPartViewIsCroppedAndTurned()
        {
            Ui.Run(() =>
            {
                // Three crop columns with index 1 select the middle third: 640 / 3 gives 213
                // pixels, so the view is 213×360.
                var tile = Playing(out var form, new Camera { Url = Ui.Stream() + "/360p.ts", CropColumns = 3, CropIndex = 1 })[0];
                Assert.Equal("Verbunden · GPU · 213×360", tile.Status.Text);
                // A 90 degree turn swaps the photo to 360×213.
                form.Rotate(tile, 90);
                var path = Await<string>(Ui.Call(form, "CapturePhoto", tile));
                using (var photo = new Bitmap(path))
                {
                    // The middle third (yellow | blue bars) turned right: yellow on top, blue below.
                    Assert.Equal(new Size(360, 213), photo.Size);
                    // Row 20 lies in the upper part of the turned photo, where most of its 360
                    // pixels must be yellow.
                    Assert.InRange(Enumerable.Range(0, 360).Select(x => photo.GetPixel(x, 20)).Count(c => c.R > 180 && c.G > 180 && c.B < 80), 240, 360);
                    // Row 190 is near the bottom of the 213 rows, where most pixels must be blue.
                    Assert.InRange(Enumerable.Range(0, 360).Select(x => photo.GetPixel(x, 190)).Count(c => c.R < 80 && c.G < 80 && c.B > 180), 240, 360);
                }
            });
        }

        [Fact]
        public void UnreachableCameraRetriesAndRecordsNothing()
        {
            Ui.Run(() =>
            {
                // A freshly free port on loopback has no listener, so every connection attempt
                // fails.
                var camera = new Camera { Name = "Tor", Url = "http://127.0.0.1:" + Ui.FreePort() + "/360p.ts" };
                // Playing is not used here, because it waits for a connected status this camera
                // never reaches.
                var form = Ui.Start(Ui.Saved(camera));
                form.Drop(0, "camera:" + camera.Id);
                var tile = Ui.Get<List<Tile>>(form, "tiles")[0];
                Ui.Until(() => tile.Status.Text.StartsWith("Kamera nicht erreichbar · Neuer Versuch in "), what: "the retry status");
                Assert.True(tile.ShowingOutage);
                // The outage frame has no picture, since nothing was ever received.
                Assert.Null(Ui.Get<OutageFrame>(tile, "outage").Frame);
                Toggle(form, tile);
                // Without a live picture the toggle starts no recording and explains why in the
                // footer.
                Assert.Null(tile.Recording);
                Assert.Equal("Für eine Aufnahme muss ein Livebild vorhanden sein.", Ui.Get<Label>(form, "footer").Text);
            });
        }
    }
}
