/*
 * Wraps one libmpv player per video window. The constructor sets all options and starts the
 * player, Load swaps in a new stream, and Poll must be called again and again to copy pending
 * events into the public status fields (FileLoaded, Ended, Error, Logs, InputAction). Get, Command
 * and Capture build UTF-8 C strings and native structures by hand for each call. In render-API
 * mode property values come only from the cache that Poll fills, so Get, Crop and the picture
 * properties return empty results until those events arrive. Dispose zeroes the handle, so every
 * later call returns early.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace CalsaLor
{
    public sealed class Player : IDisposable
    {
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_observe_property(IntPtr handle, ulong id, byte[] name, int format);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_create();
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_initialize(IntPtr h);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_set_option_string(IntPtr h, byte[] n, byte[] v);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_get_property_string(IntPtr h, byte[] n);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern void mpv_free(IntPtr p);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_command_async(IntPtr h, ulong u, IntPtr args);
        /// <summary>
        /// Sequential layout matching the event header that Poll reads: an id, an error code, user
        /// data and a pointer to event-specific data, which Poll walks at fixed offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Event { public int Id; public int Error; public ulong UserData; public IntPtr Data; }
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_wait_event(IntPtr h, double timeout);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_request_log_messages(IntPtr h, byte[] level);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern void mpv_terminate_destroy(IntPtr h);
        IntPtr handle;
        internal IntPtr NativeHandle { get { return handle; } }
        /// <summary>
        /// Observed only in render-API mode, and in that mode Get answers just these names; any
        /// other name yields "".
        /// </summary>
        static readonly string[] ObservedNames = { "video-params/w", "video-params/h", "video-out-params/w", "video-out-params/h",
            "hwdec-current", "video-format", "playback-time", "pause", "video-crop", "video-rotate", "osd-width", "osd-height",
            "core-idle", "cache-buffering-state" };
        /// <summary>
        /// Property cache keyed by name. The constructor prefills it with "" and Poll updates it
        /// from events.
        /// </summary>
        readonly Dictionary<string, string> observed = new Dictionary<string, string>();
        public bool FileLoaded;
        /// <summary>
        /// Set by Load and cleared by the next Id 8 event. While it is set, Poll ignores end events
        /// whose reason field is 2.
        /// </summary>
        bool replacing;
        public string SourceAddress = "";
        public bool Ended;
        public string Error = "";
        public string Logs = "";
        public DateTime Started;
        public string InputAction = "";
        public bool Strict;
        public bool RenderApiOutput;
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_command_ret(IntPtr handle, IntPtr args, out Node result);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern void mpv_free_node_contents(ref Node node);
        /// <summary>
        /// Sixteen bytes, with the number or pointer union at offset 0 and the format at offset 8.
        /// Capture relies on this size when it steps through the values array.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        struct Node { [FieldOffset(0)] public IntPtr Pointer; [FieldOffset(0)] public long Number; [FieldOffset(8)] public int Format; }
        public int EndReason = -1;
        public int EndError;
        /// <summary>
        /// The OSD size the current overlay was built for, so SetWatermark rebuilds the overlay
        /// only when that size changes.
        /// </summary>
        int watermarkWidth, watermarkHeight; bool hasWatermark;
        /// <summary>
        /// Appends a zero byte because the native functions take zero-terminated strings.
        /// </summary>
        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
        /// <summary>
        /// The caller must free the block with Marshal.FreeHGlobal, as Command and Capture do in
        /// their finally blocks.
        /// </summary>
        static IntPtr Allocate(string s) { var b = Utf8(s); var p = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p, b.Length); return p; }
        /// <summary>
        /// A negative result throws. During construction, the catch block then disposes the
        /// half-built instance.
        /// </summary>
        void Option(string n, string v) { int r = mpv_set_option_string(handle, Utf8(n), Utf8(v)); if (r < 0) throw new Exception("Videooption nicht verfügbar: " + n + " (" + r + ")"); }

        /// <summary>
        /// Every option must be set before mpv_initialize near the end. A later Option call with
        /// the same name overrides an earlier one, which is how the buffer, USB and raw branches
        /// replace the defaults set above.
        /// </summary>
        public Player(IntPtr window, string adapter, bool cpuAllowed, bool usb, bool rawStream = false, string usbOptions = "", int rotation = 0, int bufferMilliseconds = 500, bool renderApi = false)
        {
            RenderApiOutput = renderApi;
            handle = mpv_create();
            if (handle == IntPtr.Zero) { throw new Exception("Videobibliothek konnte nicht gestartet werden."); }
            Strict = !cpuAllowed;
            try {
            Option("config", "no");
            Option("load-scripts", "no");
            Option("terminal", "no");
            Option("msg-level", "all=warn");
            Option("input-default-bindings", "no");
            Option("input-vo-keyboard", "yes");
            Option("osc", "no");
            Option("osd-level", "0");
            Option("audio", "no");
            Option("idle", "yes");
            Option("keep-open", "no");
            // The window handle is passed as a decimal number, so video draws into that control.
            Option("wid", window.ToInt64().ToString(CultureInfo.InvariantCulture));
            Option("vo", renderApi ? "libmpv" : "gpu");
            // With the adapter "Automatisch", no adapter option is set and the library chooses
            // one.
            if (!renderApi) { Option("gpu-api", "d3d11"); Option("gpu-context", "d3d11"); Option("d3d11-warp", "no"); if (adapter != "Automatisch") Option("d3d11-adapter", adapter); }
            // When cpuAllowed is false there is no software fallback, so decoding fails if
            // hardware decoding does; Strict records the same choice.
            Option("hwdec", "d3d11va"); Option("hwdec-codecs", "all"); Option("hwdec-software-fallback", cpuAllowed ? "yes" : "no");
            Option("vd-lavc-threads", "1");
            Option("scale", "bilinear"); Option("dscale", "bilinear"); Option("interpolation", "no"); Option("deband", "no");
            Option("cache", "no"); Option("demuxer-readahead-secs", "0"); Option("network-timeout", "8"); Option("rtsp-transport", "tcp");
            Option("profile", "low-latency");
            Option("demuxer-lavf-o", "fflags=-nobuffer");
            // Network streams get a small demuxer limit even with buffering off.
            if (!usb && !rawStream) {
                Option("cache-on-disk", "no");
                Option("demuxer-max-bytes", "8MiB"); Option("demuxer-max-back-bytes", "0");
            }
            // Overrides the cache "no" and zero read-ahead set above. For example, 500 ms becomes
            // "0.5" seconds for cache-secs, read-ahead and the pause wait.
            if (!usb && !rawStream && bufferMilliseconds > 0) {
                Option("cache", "yes");
                Option("cache-on-disk", "no");
                Option("cache-secs", (bufferMilliseconds / 1000.0).ToString(CultureInfo.InvariantCulture));
                Option("demuxer-readahead-secs", (bufferMilliseconds / 1000.0).ToString(CultureInfo.InvariantCulture));
                Option("demuxer-max-bytes", "8MiB");
                Option("demuxer-max-back-bytes", "0");
                Option("cache-pause", "no");
                Option("cache-pause-wait", (bufferMilliseconds / 1000.0).ToString(CultureInfo.InvariantCulture));
                Option("cache-pause-initial", "no");
            }
            if (usb) {
                Option("hwdec", "no"); Option("hwdec-software-fallback", "yes");
                // A non-empty usbOptions replaces the default capture format, but the rtbufsize
                // suffix is always appended.
                Option("demuxer-lavf-o", (usbOptions != "" ? usbOptions : "video_size=640x480,framerate=30,pixel_format=yuyv422") + ",rtbufsize=33554432");
                Option("untimed", "yes");
                mpv_request_log_messages(handle, Utf8("warn"));
            }
            if (rawStream) { Option("untimed", "yes"); Option("demuxer-lavf-probesize", "131072"); }
            // In render-API mode the rotation argument is ignored and 0 is used.
            Option("video-rotate", (renderApi ? 0 : rotation).ToString(CultureInfo.InvariantCulture));
            int result = mpv_initialize(handle);
            // Log messages are requested after initialization whether or not it succeeded, so the
            // failure path still has them set up before Dispose.
            mpv_request_log_messages(handle, Utf8("warn"));
            if (result < 0) { throw new Exception("GPU-Player konnte nicht starten (" + result + "). GPU-Auswahl prüfen."); }
            // Format 1 here matches the only format that Poll decodes into the cache.
            if (renderApi) foreach (string n in ObservedNames) { observed[n] = ""; mpv_observe_property(handle, 0, Utf8(n), 1); }
            // Double-click and Esc send script messages. Poll copies the first argument of such a
            // message into InputAction, for example "pk-video-fullscreen".
            Command("keybind", "MBTN_LEFT_DBL", "script-message pk-video-fullscreen");
            // Esc leaves fullscreen.
            Command("keybind", "ESC", "script-message pk-exit-fullscreen");
            } catch { Dispose(); throw; }
        }

        public string Get(string name)
        {
            // After Dispose, or when construction fails, every property reads as "".
            if (handle == IntPtr.Zero) { return ""; }
            if (RenderApiOutput) { string v; return observed.TryGetValue(name, out v) ? v : ""; }
            IntPtr p = mpv_get_property_string(handle, Utf8(name));
            if (p == IntPtr.Zero) { return ""; }
            // Scans for the zero byte to find the length so the bytes can be decoded as UTF-8; the
            // native buffer is freed on every path.
            try { int length = 0; while (Marshal.ReadByte(p, length) != 0) { length++; } var b = new byte[length]; Marshal.Copy(p, b, 0, length); return Encoding.UTF8.GetString(b); }
            finally { mpv_free(p); }
        }

        /// <summary>
        /// Builds a zero-terminated array of C-string pointers in unmanaged memory. If an
        /// allocation fails partway, the remaining slots stay zero and the finally block skips
        /// them. A negative return throws.
        /// </summary>
        public void Command(params string[] args)
        {
            if (handle == IntPtr.Zero) { return; }
            IntPtr[] memory = new IntPtr[args.Length]; IntPtr list = Marshal.AllocHGlobal((args.Length + 1) * IntPtr.Size);
            try { for (int i = 0; i < args.Length; i++) { memory[i] = Allocate(args[i]); Marshal.WriteIntPtr(list, i * IntPtr.Size, memory[i]); }
                Marshal.WriteIntPtr(list, args.Length * IntPtr.Size, IntPtr.Zero);
                int result = mpv_command_async(handle, 0, list);
                if (result < 0) { throw new Exception("Videoaktion fehlgeschlagen (" + result + ")."); }
            }
            finally { foreach (var p in memory) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); } Marshal.FreeHGlobal(list); }
        }

        public void Load(string url)
        {
            // Resets all per-stream status before queueing the replace, so errors, logs and end
            // flags from the previous source do not carry over. Started marks when this load
            // began.
            SourceAddress = url; FileLoaded = false; replacing = true; Error = ""; Ended = false; EndReason = -1; EndError = 0; Logs = ""; Started = DateTime.UtcNow;
            Command("loadfile", url, "replace");
        }

        /// <summary>
        /// Cuts one tile out of a grid, counting index row by row. For example, a 1920x1080 video
        /// with 2 columns, 2 rows and index 3 gives "960x540+960+540". The right and bottom edges
        /// are taken from the next tile's start, so integer rounding leaves no gaps. Nothing
        /// happens until the video size is known.
        /// </summary>
        public void Crop(int columns, int rows, int index)
        {
            int width, height;
            if (!int.TryParse(Get("video-params/w"), out width) || !int.TryParse(Get("video-params/h"), out height)) { return; }
            int x = (index % columns) * width / columns, y = (index / columns) * height / rows;
            int right = ((index % columns) + 1) * width / columns, bottom = ((index / columns) + 1) * height / rows;
            Command("set", "video-crop", (right - x) + "x" + (bottom - y) + "+" + x + "+" + y);
        }
        public void Poll()
        {
            if (handle == IntPtr.Zero) { return; }
            // Handles at most 256 events per call without waiting (timeout 0) and stops at the
            // first event with Id 0.
            for (int count = 0; count < 256; count++)
            {
                var e = (Event)Marshal.PtrToStructure(mpv_wait_event(handle, 0), typeof(Event));
                if (e.Id == 0) { break; }
                // The event data holds a name pointer, then an int format at IntPtr.Size, then a
                // data pointer. Only format 1 is read, as a pointer to a string; any other format
                // stores "".
                if (e.Id == 22 && RenderApiOutput && e.Data != IntPtr.Zero) {
                    string name = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(e.Data));
                    int format = Marshal.ReadInt32(e.Data, IntPtr.Size);
                    string value = "";
                    IntPtr data = Marshal.ReadIntPtr(e.Data, IntPtr.Size * 2);
                    if (format == 1 && data != IntPtr.Zero) { IntPtr text = Marshal.ReadIntPtr(data); if (text != IntPtr.Zero) value = Marshal.PtrToStringAnsi(text); }
                    if (name != null) observed[name] = value;
                }
                if (e.Id == 2 && e.Data != IntPtr.Zero)
                {
                    // The text is the third pointer field. Logs keeps only the last 12000
                    // characters.
                    var text = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(e.Data, IntPtr.Size * 2));
                    if (text != null) { Logs += text; if (Logs.Length > 12000) { Logs = Logs.Substring(Logs.Length - 12000); } }
                }
                if (e.Id == 8) { FileLoaded = true; replacing = false; Ended = false; }
                // Needs at least one argument. The first argument becomes InputAction and stays
                // there until it is overwritten; Load does not reset it.
                if (e.Id == 16 && e.Data != IntPtr.Zero && Marshal.ReadInt32(e.Data) > 0)
                {
                    IntPtr keyEvent = Marshal.ReadIntPtr(e.Data, IntPtr.Size), keyName = Marshal.ReadIntPtr(keyEvent);
                    InputAction = Marshal.PtrToStringAnsi(keyName);
                }
                // Between Load and the next Id 8 event, end events with reason 2 are skipped, so
                // Ended stays false for the new source. Any other end event sets Ended.
                if (e.Id == 7 && (!replacing || e.Data == IntPtr.Zero || Marshal.ReadInt32(e.Data) != 2))
                {
                    Ended = true;
                    if (e.Data != IntPtr.Zero)
                    {
                        // The reason is read at offset 0 and the error at offset 4. Error is set
                        // only for reason 4 or a negative error; otherwise it keeps its value.
                        int reason = Marshal.ReadInt32(e.Data), result = Marshal.ReadInt32(e.Data, 4);
                        EndReason = reason; EndError = result;
                        if (reason == 4 || result < 0) { Error = "Keine Verbindung / Videoformat nicht unterstützt (" + result + ")"; }
                    }
                }
            }
        }
        /// <summary>
        /// Empty until output parameters exist, so a loaded stream without decoded frames still
        /// reports no picture.
        /// </summary>
        public bool HasPicture { get { return !string.IsNullOrEmpty(Get("video-out-params/w")); } }
        public bool Hardware { get { string value = Get("hwdec-current"); return value != "" && value != "no"; } }
        public bool Raw { get { return Get("video-format") == "rawvideo"; } }
        public void Dispose()
        {
            if (handle == IntPtr.Zero) { return; }
            // Clears the field before destroying, so a second Dispose returns early.
            IntPtr value = handle; handle = IntPtr.Zero; mpv_terminate_destroy(value);
        }

        /// <summary>
        /// Passes "window" or "video" as the screenshot-raw target, and render-API mode always uses
        /// "video". Returns null on any failure.
        /// </summary>
        public Bitmap Capture(bool window)
        {
            if (RenderApiOutput) { window = false; }
            if (handle == IntPtr.Zero) { return null; } IntPtr command = Allocate("screenshot-raw"), target = Allocate(window ? "window" : "video");
            IntPtr args = Marshal.AllocHGlobal(IntPtr.Size * 3); Node result = new Node();
            try { Marshal.WriteIntPtr(args, 0, command); Marshal.WriteIntPtr(args, IntPtr.Size, target); Marshal.WriteIntPtr(args, IntPtr.Size * 2, IntPtr.Zero);
                if (mpv_command_ret(handle, args, out result) < 0 || result.Format != 8) { return null; }
                // The result is a key/value list: the count at offset 0, the values pointer at 8
                // and the keys pointer at 16. Each value is a 16-byte Node.
                int count = Marshal.ReadInt32(result.Pointer); IntPtr values = Marshal.ReadIntPtr(result.Pointer, 8), keys = Marshal.ReadIntPtr(result.Pointer, 16);
                int width = 0, height = 0, stride = 0; string format = ""; IntPtr data = IntPtr.Zero;
                for (int i = 0; i < count; i++) { string key = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(keys, i * IntPtr.Size)); var value = (Node)Marshal.PtrToStructure(IntPtr.Add(values, i * 16), typeof(Node));
                    if (key == "w") width = (int)value.Number; else if (key == "h") height = (int)value.Number; else if (key == "stride") stride = (int)value.Number;
                    else if (key == "format") format = Marshal.PtrToStringAnsi(value.Pointer); else if (key == "data") data = Marshal.ReadIntPtr(value.Pointer); }
                // Rejects sizes outside 1 to 16384, missing data, and rows shorter than 4 bytes
                // per pixel.
                if (width < 1 || height < 1 || width > 16384 || height > 16384 || data == IntPtr.Zero || Math.Abs((long)stride) < width * 4) { return null; }
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb); var box = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                // Copies row by row because the source stride and the bitmap stride can differ.
                try { var row = new byte[width * 4]; for (int y = 0; y < height; y++) { Marshal.Copy(IntPtr.Add(data, y * stride), row, 0, row.Length);
                        // Format32bppRgb stores blue first in memory, so rgba and rgb0 have their
                        // red and blue bytes swapped in each pixel. Other formats are copied
                        // unchanged.
                        if (format == "rgba" || format == "rgb0") { for (int i = 0; i < row.Length; i += 4) { byte red = row[i]; row[i] = row[i + 2]; row[i + 2] = red; } }
                        Marshal.Copy(row, 0, IntPtr.Add(box.Scan0, y * box.Stride), row.Length); } }
                finally { bitmap.UnlockBits(box); } return bitmap; }
            finally { if (result.Format != 0) mpv_free_node_contents(ref result); Marshal.FreeHGlobal(command); Marshal.FreeHGlobal(target); Marshal.FreeHGlobal(args); }
        }

        public void SetWatermark(bool visible)
        {
            if (RenderApiOutput) { return; }
            int width, height;
            // Hiding removes the overlay only if one was added; with nothing shown, this returns
            // without any command.
            if (!visible) { if (hasWatermark) { Command("overlay-remove", "61"); hasWatermark = false; } return; }
            if (!int.TryParse(Get("osd-width"), out width) || !int.TryParse(Get("osd-height"), out height) || width < 10 || height < 10) { return; }
            if (hasWatermark && width == watermarkWidth && height == watermarkHeight) { return; }
            // The width is 38% of the OSD width, clamped to 40 through 220. For example, a
            // 1000-pixel OSD gives 220 wide, centred at x 390.
            int imageWidth = Math.Max(40, Math.Min(220, (int)(width * .38))), imageHeight;
            string pixels = TalneVik.Watermark(imageWidth, out imageHeight);
            // Overlay id 61 is the same one used for removal. The stride is four bytes per pixel,
            // matching "bgra".
            Command("overlay-add", "61", Math.Max(0, (width - imageWidth) / 2).ToString(), Math.Max(0, (height - imageHeight) / 2).ToString(), pixels, "0", "bgra", imageWidth.ToString(), imageHeight.ToString(), (imageWidth * 4).ToString());
            watermarkWidth = width; watermarkHeight = height; hasWatermark = true;
        }
    }
}
