/*
 * Runs ffmpeg as a child process to record one camera to a file and stops it in an orderly way,
 * and moves camera pan, tilt and zoom in timed pulses. A network session either copies the stream
 * or decodes one crop tile with CUDA and re-encodes it with NVENC. A USB session encodes twice:
 * once to the file and once to a loopback MPEG-TS socket, which WaitForPreview polls for. Launch
 * feeds ffmpeg's progress and stderr into Frames, Diagnostic and Error and registers the file once
 * it appears. Dispose asks ffmpeg to quit, writes the rotation, releases any shared V380 source
 * and registers the finished file. PtzConnection turns a sensitivity level into a speed and a
 * duration, and for ONVIF it moves, waits and then sends stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CalsaLor
{
    public sealed class RecordingSession : IDisposable
    {
        public string FilePath;
        public bool UsbPreview;
        public int PreviewPort;
        public string PreviewUrl;
        public string Mode;
        public long Frames;
        public string Error = "";
        public string Diagnostic = "";
        public DateTime Started = DateTime.UtcNow;
        Camera sourceCamera;
        Process process;
        string sharedV380;
        bool stopped;
        int rotation;

        /// <summary>
        /// Quotes one argument by the Windows command-line rules: backslashes before a quote are
        /// doubled plus one escape, other backslashes stay single. Example: a\"b (a, backslash,
        /// quote, b) becomes "a\\\"b".
        /// </summary>
        static string Quote(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') slashes++;
                else if (c == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append(c); slashes = 0; }
                else { sb.Append('\\', slashes); slashes = 0; sb.Append(c); }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped, e.g. C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        static string Encoder { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"); } }
        /// <summary>
        /// True before Launch and after Dispose has cleared the process, as well as after ffmpeg
        /// exits.
        /// </summary>
        public bool HasExited { get { return process == null || process.HasExited; } }

        public int ProcessId { get { return process == null ? 0 : process.Id; } }
        void Launch(List<string> args)
        {
            if (!File.Exists(Encoder)) throw new Exception("Aufnahmemodul fehlt. Programm aktualisieren.");
            // Every argument is quoted, even without spaces. Redirecting stdin lets Dispose send
            // "q" to ffmpeg.
            ProcessStartInfo si = new ProcessStartInfo(Encoder, string.Join(" ", args.Select(Quote))){UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true};
            process = new Process(){StartInfo = si, EnableRaisingEvents = true};
            // -progress pipe:1 writes key=value lines to stdout, and only frame= lines update
            // Frames. A value that fails to parse keeps the previous count.
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { long f; if (e.Data != null && e.Data.StartsWith("frame=") && long.TryParse(e.Data.Substring(6), out f)) Frames = f; };
            process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                // Stream URLs are masked so credentials embedded in a camera address never reach
                // Diagnostic.
                string cleaned = Regex.Replace(e.Data, @"(?:rtsp|rtsps|https?)://[^\s]+", "[camera]");
                Diagnostic += cleaned + Environment.NewLine;
                // Keeps only the newest 8000 characters of the log.
                if (Diagnostic.Length > 8000) Diagnostic = Diagnostic.Substring(Diagnostic.Length - 8000);
                // Any line containing "Error" or "failed" sets a fixed message, and nothing in
                // this class clears it again.
                if (e.Data.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 || e.Data.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                    Error = "Aufnahmefehler: Kamera, Speicherort oder GPU-Encoder prüfen.";
            };
            process.Start();
            // Polls up to 40 times at 250 ms, about 10 seconds, for the output file and registers
            // it once as unfinished. A Dispose call ends the polling early.
            Task.Run(async delegate {
                for (int n = 0; n < 40 && !stopped; n++)
                {
                    if (File.Exists(FilePath)) { MediaLibrary.Register(FilePath, sourceCamera, "Videos", Started, false); break; }
                    await Task.Delay(250);
                }
            });
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // Setting the priority throws if ffmpeg has already exited, which is ignored.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        }
        /// <summary>
        /// -progress pipe:1 feeds the stdout handler, -nostats with -loglevel warning keeps stderr
        /// to warnings, and -y overwrites an existing file.
        /// </summary>
        static List<string> BaseArgs() { return new List<string>{"-hide_banner", "-loglevel", "warning", "-nostats", "-progress", "pipe:1", "-y", "-threads", "1"}; }
        /// <summary>
        /// Low-latency NVENC: no B-frames and no lookahead, variable bitrate at quality 20 with 8M
        /// target and a 20M cap.
        /// </summary>
        static void Nvenc(List<string> args) { args.AddRange(new[]{"-c:v", "h264_nvenc", "-preset", "p2", "-rc", "vbr", "-cq", "20", "-b:v", "8M", "-maxrate", "20M", "-bufsize", "20M", "-tune", "ull", "-zerolatency", "1", "-bf", "0", "-rc-lookahead", "0", "-delay", "0"}); }
        // The original stream is copied unless a crop tile is selected; cropping decodes
        // and re-encodes on the GPU.
        public static RecordingSession StartNetwork(Camera camera, Player player, string folder)
        {
            // The rotation is stored now, so Dispose writes the value from the time recording
            // started.
            RecordingSession s = new RecordingSession(){sourceCamera = camera, rotation = camera.Rotation};
            try
            {
                // A 1x1 grid gives a product of 1 and copies the stream, while a 2x2 grid gives 4
                // and transcodes.
                bool needsTranscode = camera.CropColumns * camera.CropRows > 1;
                // Transcoded or rotated recordings become .mp4, plain copies .mkv. Rotation alone
                // does not force transcoding.
                s.FilePath = MediaFiles.PathFor(folder, camera, "Videos", needsTranscode || camera.Rotation != 0 ? ".mp4" : ".mkv");
                string input = camera.Url;
                var args = BaseArgs();
                args.AddRange(new[]{"-fflags", "+genpts", "-analyzeduration", "1000000", "-probesize", "262144"});
                // A V380 source is taken from the shared hub and remembered for release in
                // Dispose. A frame rate is forced only when the hub reports 0 < fps <= 120.
                if (camera.Kind == "V380") { s.sharedV380 = input; input = V380Hub.Acquire(input).Replace("lavf://", ""); double fps = V380Hub.FrameRate(camera.Url); if (fps > 0 && fps <= 120) args.AddRange(new[]{"-r", fps.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}); }
                else if (input.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase)) args.AddRange(new[]{"-rtsp_transport", "tcp"});
                if (needsTranscode)
                {
                    // The codec comes from the player, so that stream must already be playing. Any
                    // codec other than H.264 or HEVC throws before ffmpeg starts.
                    string fmt = player.Get("video-format");
                    if (fmt != "h264" && fmt != "hevc") throw new Exception("Die GPU-Aufnahme mit Ausschnitt/Drehung benötigt H.264 oder H.265.");
                    args.AddRange(new[]{"-hwaccel", "cuda", "-hwaccel_output_format", "cuda", "-c:v", fmt == "hevc" ? "hevc_cuvid" : "h264_cuvid"});
                    if (camera.CropColumns * camera.CropRows > 1)
                    {
                        // Example 1920x1080 with 2 columns, 2 rows, index 3: column 1, row 1, so
                        // left=960, top=540, right=1920, bottom=1080. The -crop value is the
                        // margins top x bottom x left x right, "540x0x960x0". Multiplying before
                        // dividing keeps neighbouring tiles flush when sizes don't divide evenly.
                        int sourceWidth = int.Parse(player.Get("video-params/w")), sourceHeight = int.Parse(player.Get("video-params/h"));
                        int left = camera.CropIndex % camera.CropColumns * sourceWidth / camera.CropColumns;
                        int topTile = camera.CropIndex / camera.CropColumns * sourceHeight / camera.CropRows;
                        int right = (camera.CropIndex % camera.CropColumns + 1) * sourceWidth / camera.CropColumns;
                        int bottomTile = (camera.CropIndex / camera.CropColumns + 1) * sourceHeight / camera.CropRows;
                        args.AddRange(new[]{"-crop", topTile + "x" + (sourceHeight - bottomTile) + "x" + left + "x" + (sourceWidth - right)});
                    }
                }
                // Only the first video stream is used, and audio is dropped.
                args.AddRange(new[]{"-i", input, "-map", "0:v:0", "-an"});
                // Fragmented MP4 keeps the file readable up to its last fragment even if ffmpeg is
                // killed.
                if (needsTranscode) { Nvenc(args); args.AddRange(new[]{"-movflags", "+frag_keyframe+empty_moov+default_base_moof"}); s.Mode = "GPU-Aufnahme"; }
                else { args.AddRange(new[]{"-c:v", "copy"}); s.Mode = "Originalstream ohne Neukodierung"; }
                args.Add(s.FilePath);
                s.Launch(args);
                return s;
            }
            catch { s.Dispose(); throw; }
        }
        public static RecordingSession StartUsb(Camera camera, string folder)
        {
            RecordingSession s = new RecordingSession(){sourceCamera = camera, UsbPreview = true, rotation = camera.Rotation};
            try
            {
                s.FilePath = MediaFiles.PathFor(folder, camera, "Videos", ".mp4");
                // Binding port 0 makes the OS pick a free loopback port. The listener is closed so
                // ffmpeg can listen on that port itself.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); s.PreviewPort = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                s.PreviewUrl = "lavf://tcp://127.0.0.1:" + s.PreviewPort;
                var args = BaseArgs();
                args.AddRange(new[]{"-thread_queue_size", "4", "-f", "dshow"});
                string desired = camera.UsbOptions != "" ? camera.UsbOptions : "video_size=640x480,framerate=30,pixel_format=yuyv422";
                // Each part is split at its first '=' only, and only video_size, framerate and
                // pixel_format are forwarded. Other keys are silently dropped.
                foreach (string part in desired.Split(',')) { string[] bits = part.Split(new[]{'='}, 2); if (bits.Length == 2 && new[]{"video_size","framerate","pixel_format"}.Contains(bits[0])) args.AddRange(new[]{"-" + bits[0], bits[1]}); }
                args.AddRange(new[]{"-rtbufsize", "33554432", "-i", camera.Url.Substring("av://dshow:".Length), "-map", "0:v:0", "-an"});
                // USB cameras often deliver 4:2:2 frames; both the recording and the preview
                // output are converted to NV12 for the GPU encoder.
                args.AddRange(new[]{"-pix_fmt", "nv12"});
                Nvenc(args);
                // The file name closes the first output, and the same input is then mapped again
                // for a second, separately encoded output.
                args.AddRange(new[]{"-movflags", "+frag_keyframe+empty_moov+default_base_moof", s.FilePath, "-map", "0:v:0", "-an", "-pix_fmt", "nv12"});
                Nvenc(args);
                // listen=1 makes ffmpeg the TCP server that the preview connects to on
                // PreviewPort.
                args.AddRange(new[]{"-f", "mpegts", "tcp://127.0.0.1:" + s.PreviewPort + "?listen=1"});
                s.Mode = "USB-Aufnahme über GPU-Encoder";
                s.Launch(args);
                return s;
            }
            catch { s.Dispose(); throw; }
        }

        /// <summary>
        /// Checks the system's TCP listeners every 100 ms for up to 12 seconds and returns once
        /// PreviewPort appears. It throws if ffmpeg exits first or the time runs out.
        /// </summary>
        public async Task WaitForPreview()
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < deadline && !HasExited)
            {
                try
                {
                    IPEndPoint[] ports = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                    if (ports.Any(p => p.Port == PreviewPort)) return;
                }
                catch { }
                await Task.Delay(100);
            }
            throw new Exception("USB-Aufnahme konnte die Kamera nicht öffnen.");
        }

        public void Dispose()
        {
            // A second call does nothing. Setting stopped also ends Launch's file polling.
            if (stopped) return; stopped = true;
            if (process != null)
            {
                // "q" asks ffmpeg to finish and write the file trailer. After 5 seconds the
                // process is killed.
                try { if (!process.HasExited) { process.StandardInput.WriteLine("q"); process.StandardInput.Flush(); if (!process.WaitForExit(5000)) { process.Kill(); process.WaitForExit(1000); } } } catch { }
                process.Dispose(); process = null;
            }
            // Rotation is written only after ffmpeg has exited and closed the file. A failure is
            // recorded in Error, and cleanup continues.
            try { MediaFiles.SetMovieRotation(FilePath, rotation); } catch { Error = "Drehung der Aufnahme konnte nicht gespeichert werden."; }
            if (sharedV380 != null) { V380Hub.Release(sharedV380); sharedV380 = null; }
            // The final registration marks the recording as finished.
            MediaLibrary.Register(FilePath, sourceCamera, "Videos", Started, true);
        }
    }

    public sealed class PtzConnection
    {
        public string Endpoint, Token, User, Password, V380Url;
        public bool PanTilt, Zoom, PresetsSupported;
        public int MaxPresets;
        // Viewer-configurable movement strength; level 3 is the default.
        public int Sensitivity = 3;
        /// <summary>
        /// The level is clamped to 1..10. Speed runs from 0.05 to 0.80 and level 3 gives 0.05 + 2 ×
        /// 0.0833 ≈ 0.217. Duration runs from 60 to 420 ms and level 3 gives 140 ms.
        /// </summary>
        public static double SpeedFor(int level) { return 0.05 + ((Math.Max(1, Math.Min(10, level)) - 1) * (0.75 / 9.0)); }
        public static int DurationFor(int level) { return 60 + ((Math.Max(1, Math.Min(10, level)) - 1) * 40); }
        public void Stop()
        {
            // A V380 camera gets a zero-velocity command, and any other camera an ONVIF stop.
            if (V380Url != null) V380Hub.SendPtz(V380Url, 0, 0); else Onvif.PtzStop(this);
        }
        public async Task Pulse(double x, double y, double zoom)
        {
            int duration = DurationFor(Sensitivity);
            double speed = SpeedFor(Sensitivity);
            // Inputs are clamped to -1..1 and then scaled, so x=2 at level 3 becomes about 0.217.
            // Zoom keeps only its sign.
            x = Math.Max(-1, Math.Min(1, x)) * speed;
            y = Math.Max(-1, Math.Min(1, y)) * speed;
            zoom = Math.Sign(zoom) * speed;
            // For V380 the hub handles the pulse timing, so this method sends no stop of its own.
            if (V380Url != null) { await V380Hub.PulsePtz(V380Url, x, y, duration); return; }
            Exception moveError = null;
            try
            {
                // The blocking ONVIF move runs on a worker thread, and the pause then lasts the
                // pulse duration after the move call returns.
                await Task.Run((Action)delegate{ Onvif.PtzMove(this, x, y, zoom, duration); });
                await Task.Delay(duration);
            }
            catch (Exception ex) { moveError = ex; }
            // A camera can be unreachable while a velocity command finishes. Still stop
            // the movement, but keep an original move failure when no later error
            // happens so it remains visible and can be logged.
            await Task.Run((Action)delegate{ Stop(); });
            if (moveError != null) throw moveError;
        }
    }
}
