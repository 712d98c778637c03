/*
 * Decodes each camera stream through libmpv into a Direct3D 11 texture and shows that texture on
 * one or more window surfaces. MpvGpuRender owns one libmpv render context per player. libmpv
 * signals new frames from its own thread by setting a flag, and Pump on the UI thread clears that
 * flag and renders into a texture sized to the video. GpuWall keeps one Playback per shared
 * source, holding a player, its renderer and the tile views bound to it. A 20 ms Windows Forms
 * timer drives polling, rendering and presenting. GpuSurface stops GDI painting while GPU output
 * is active, and the small classes below hold persisted settings.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace CalsaLor
{
    /// <summary>
    /// Renders libmpv's shared D3D11 output into exactly one Windows graphics component.
    /// No Windows.Forms handle is exposed to libmpv.
    /// </summary>
    public sealed class MpvGpuRender : IDisposable
    {
        private readonly GpuGraphics graphics;
        private readonly Player player;
        /// <summary>
        /// Native libmpv render context. It is IntPtr.Zero before creation and after Dispose, and
        /// Pump checks this before every native call.
        /// </summary>
        private IntPtr context;
        /// <summary>
        /// Unmanaged slot holding the current frame texture's native pointer. It is passed by
        /// address as a render parameter, so it is rewritten whenever the texture is replaced.
        /// </summary>
        private IntPtr frameParameter;
        /// <summary>
        /// Unmanaged 32-bit integers holding 0 and 1, passed by pointer as parameter values. They
        /// live as long as the context and are freed in Dispose.
        /// </summary>
        private IntPtr zero;
        private IntPtr one;
        /// <summary>
        /// Kept in a field so the delegate is not garbage-collected while libmpv still holds its
        /// function pointer.
        /// </summary>
        private UpdateCallback callback;
        /// <summary>
        /// The callback on libmpv's thread sets this to 1, and Pump exchanges it back to 0. Several
        /// notifications between two pumps therefore lead to a single update call.
        /// </summary>
        private int dirty;
        private Texture2D frame;
        /// <summary>
        /// View over frame that GpuWall passes to present and preview. It is replaced together with
        /// frame on a size change, so holders must not keep an old reference across a Pump.
        /// </summary>
        public ShaderResourceView Image;
        public int Width;
        public int Height;
        public long RenderedFrames;
        public long SkippedFrames;
        /// <summary>
        /// Set on every update that reports a new frame, including skipped ones, so a stalled
        /// decoder shows an old timestamp even when no window is visible.
        /// </summary>
        public DateTime LastFrameUtc;

        /// <summary>
        /// Sequential layout of an int type followed by a pointer. Every array passed to libmpv
        /// here ends with a type-0 entry with a null pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Parameter
        {
            public int Type;
            public IntPtr Data;
            public Parameter(int type, IntPtr data)
            {
                Type = type;
                Data = data;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UpdateCallback(IntPtr context);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_render_context_create(
            out IntPtr context, IntPtr player, [In] Parameter[] parameters);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_render_context_set_update_callback(
            IntPtr context, UpdateCallback callback, IntPtr data);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong mpv_render_context_update(IntPtr context);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_render_context_render(IntPtr context, [In] Parameter[] parameters);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_render_context_report_swap(IntPtr context);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_render_context_free(IntPtr context);

        public MpvGpuRender(GpuGraphics graphics, Player player)
        {
            this.graphics = graphics;
            this.player = player;
            // The type string, device slot and flag are only needed during creation. The finally
            // frees them whether creation succeeds or fails.
            IntPtr type = Marshal.StringToHGlobalAnsi("d3d11");
            IntPtr device = Marshal.AllocHGlobal(IntPtr.Size);
            IntPtr advancedControl = Marshal.AllocHGlobal(4);
            // libmpv gets the wall's existing Direct3D device, so its output textures live on the
            // same device that later presents them.
            Marshal.WriteIntPtr(device, graphics.Device.NativePointer);
            Marshal.WriteInt32(advancedControl, 1);
            try
            {
                int result = mpv_render_context_create(out context, player.NativeHandle, new[] {
                    new Parameter(1, type), new Parameter(21, device), new Parameter(10, advancedControl),
                    new Parameter(0, IntPtr.Zero)
                });
                // A negative result is a libmpv error code, which is kept in the message.
                if (result < 0) throw new InvalidOperationException(
                    "Gemeinsame GPU-Ausgabe konnte nicht gestartet werden (" + result + ").");
                frameParameter = Marshal.AllocHGlobal(IntPtr.Size);
                zero = Marshal.AllocHGlobal(4);
                one = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(zero, 0);
                Marshal.WriteInt32(one, 1);
                // The callback only sets the flag, because it runs on libmpv's thread and must not
                // touch Direct3D or Forms state.
                callback = delegate { Interlocked.Exchange(ref dirty, 1); };
                mpv_render_context_set_update_callback(context, callback, IntPtr.Zero);
            }
            catch
            {
                // Dispose handles a partly built object by freeing each resource only if it was
                // created. The original exception is then rethrown.
                Dispose();
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(type);
                Marshal.FreeHGlobal(device);
                Marshal.FreeHGlobal(advancedControl);
            }
        }

        /// <summary>Consumes libmpv's coalesced update notification and draws at most one frame.</summary>
        public bool Pump(bool skipOutput)
        {
            // Nothing is done without a context or a pending notification. The exchange also
            // clears the flag, so a notification arriving after this point is kept for the next
            // pump.
            if (context == IntPtr.Zero || Interlocked.Exchange(ref dirty, 0) == 0) return false;
            ulong flags = mpv_render_context_update(context);
            // Only bit 0 of the returned flags leads to a render; otherwise the notification
            // brought no frame to draw.
            if ((flags & 1) == 0) return false;
            LastFrameUtc = DateTime.UtcNow;
            // When no window shows the picture, libmpv still renders but without the frame
            // texture, so its pending frame is consumed. The caller sees false and presents
            // nothing.
            if (skipOutput)
            {
                Render(new[] { new Parameter(13, one), new Parameter(12, zero), new Parameter(0, IntPtr.Zero) });
                SkippedFrames++;
                return false;
            }
            // Video size is read from libmpv's video-params properties. If either value is
            // missing, unparsable or below 1, the frame is consumed the same way but nothing is
            // stored or counted.
            if (!int.TryParse(player.Get("video-params/w"), out int width)
                || !int.TryParse(player.Get("video-params/h"), out int height)
                || width < 1 || height < 1)
            {
                Render(new[] { new Parameter(13, one), new Parameter(12, zero), new Parameter(0, IntPtr.Zero) });
                return false;
            }
            // The texture is rebuilt only on first use or a size change. For example, a stream
            // switching from 1280x720 to 1920x1080 disposes the old view and texture, creates a
            // 1920x1080 one, and writes its pointer into frameParameter before rendering.
            if (frame == null || width != Width || height != Height)
            {
                // Release every view reference before replacing libmpv's GPU target.
                graphics.Device.ImmediateContext.ClearState();
                if (Image != null) Image.Dispose();
                if (frame != null) frame.Dispose();
                frame = graphics.CreateFrame(width, height);
                Image = new ShaderResourceView(graphics.Device, frame);
                Width = width;
                Height = height;
                Marshal.WriteIntPtr(frameParameter, frame.NativePointer);
            }
            // Renders into the texture named by frameParameter. Returning true tells the wall that
            // Image holds a fresh frame to present.
            Render(new[] { new Parameter(22, frameParameter), new Parameter(12, zero),
                new Parameter(0, IntPtr.Zero) });
            RenderedFrames++;
            return true;
        }

        /// <summary>
        /// A swap report follows every render, with or without a target texture. A negative result
        /// throws, and GpuWall's pump turns that into a reconnect of the whole session.
        /// </summary>
        private void Render(Parameter[] parameters)
        {
            int result = mpv_render_context_render(context, parameters);
            if (result < 0) throw new InvalidOperationException(
                "GPU-Bild konnte nicht ausgegeben werden (" + result + ").");
            mpv_render_context_report_swap(context);
        }

        /// <summary>Copies the decoded GPU frame for saving; thumbnails now reuse graphics.CapturePreview.</summary>
        public Bitmap Capture()
        {
            // Null until the first frame of known size has been rendered.
            if (frame == null) return null;
            // Builds a staging copy of the same size and format with CPU read access, because a
            // GPU-only texture cannot be mapped for reading.
            Texture2DDescription description = frame.Description;
            description.Usage = ResourceUsage.Staging;
            description.BindFlags = BindFlags.None;
            description.CpuAccessFlags = CpuAccessFlags.Read;
            description.OptionFlags = ResourceOptionFlags.None;
            using (Texture2D staging = new Texture2D(graphics.Device, description))
            {
                DeviceContext context = graphics.Device.ImmediateContext;
                context.CopyResource(frame, staging);
                DataBox data = context.MapSubresource(staging, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                Bitmap copy = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
                try
                {
                    BitmapData bitmap = copy.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height),
                        ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // Rows are copied one at a time because the mapped RowPitch and the bitmap
                        // Stride may each be wider than the pixel data. At width 1920, each copy
                        // moves 1920 * 4 = 7680 bytes and steps by each side's own pitch.
                        byte[] row = new byte[Width * 4];
                        for (int y = 0; y < Height; y++)
                        {
                            Marshal.Copy(IntPtr.Add(data.DataPointer, y * data.RowPitch), row, 0, row.Length);
                            Marshal.Copy(row, 0, IntPtr.Add(bitmap.Scan0, y * bitmap.Stride), row.Length);
                        }
                    }
                    finally { copy.UnlockBits(bitmap); }
                    // The finally below still unmaps the staging texture after this return. On any
                    // failure the bitmap is disposed and the exception rethrown.
                    return copy;
                }
                catch { copy.Dispose(); throw; }
                finally { context.UnmapSubresource(staging, 0); }
            }
        }

        public void Dispose()
        {
            // The context is freed first so libmpv can no longer call the callback before the
            // delegate reference is dropped. Texture, view and parameter memory are released after
            // that.
            if (context != IntPtr.Zero) { mpv_render_context_free(context); context = IntPtr.Zero; }
            callback = null;
            if (Image != null) { Image.Dispose(); Image = null; }
            if (frame != null) { frame.Dispose(); frame = null; }
            if (frameParameter != IntPtr.Zero) { Marshal.FreeHGlobal(frameParameter); frameParameter = IntPtr.Zero; }
            if (zero != IntPtr.Zero) { Marshal.FreeHGlobal(zero); zero = IntPtr.Zero; }
            if (one != IntPtr.Zero) { Marshal.FreeHGlobal(one); one = IntPtr.Zero; }
        }
    }

    /// <summary>Multiple Win32 surfaces reuse one opened decoder.</summary>
    public sealed class GpuWall : IDisposable
    {
        /// <summary>
        /// One decoder session: a player, its renderer and every tile view showing it.
        /// SynchronizeForStart remembers the player start time for which a first-frame request was
        /// already sent.
        /// </summary>
        private sealed class Playback
        {
            public Player Player;
            public MpvGpuRender Renderer;
            public Camera SourceCamera;
            public DateTime SynchronizeForStart;
            public string Key;
            /// <summary>
            /// Non-null only for sessions holding a V380Hub lease, which the failure path or the
            /// last Detach releases.
            /// </summary>
            public string V380Url;
            public readonly System.Collections.Generic.List<Binding> Views = new System.Collections.Generic.List<Binding>();
        }
        /// <summary>
        /// Links one tile to its session and to its own presentation view. A tile has at most one
        /// binding.
        /// </summary>
        private sealed class Binding
        {
            public Tile Tile;
            public Playback Playback;
            public GpuView View;
        }

        /// <summary>
        /// Sessions by key. A V380 key can gather several tiles, while every other key includes the
        /// tile index.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Playback> sessions =
            new System.Collections.Generic.Dictionary<string, Playback>();
        private readonly System.Collections.Generic.Dictionary<Tile, Binding> bindings =
            new System.Collections.Generic.Dictionary<Tile, Binding>();
        private readonly MainForm owner;
        private System.Windows.Forms.Timer pump;
        private GpuGraphics graphics;
        private bool disposed;
        private string adapter;
        public long RenderedFrames;
        public long SkippedFrames;
        /// <summary>
        /// Static, so at most three first-frame requests run at once across all walls.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim synchronizeSlots =
            new System.Threading.SemaphoreSlim(3, 3);

        public int DecoderCount { get { return sessions.Count; } }
        public int HardwareDecoderCount
        { get { return System.Linq.Enumerable.Count(sessions.Values, s => s.Player.Hardware); } }
        public int ViewCount { get { return bindings.Count; } }

        public GpuWall(MainForm owner)
        {
            this.owner = owner;
            // A Windows Forms timer ticks on the UI thread, so Pump never overlaps UI-thread calls
            // to Attach or Detach. At 20 ms it runs about 50 times per second at most.
            pump = new System.Windows.Forms.Timer { Interval = 20 };
            pump.Tick += delegate { Pump(); };
            pump.Start();
        }

        public Player Attach(Tile tile, string address, bool usbPreview)
        {
            if (disposed) throw new ObjectDisposedException("GpuWall");
            // Releases the tile's old binding first, and its decoder if that was the last view.
            // Otherwise bindings.Add below would throw on the duplicate tile.
            Detach(tile);
            // The graphics object is replaced for a changed adapter setting only when no session
            // exists, because live renderers belong to the old device. While sessions exist, the
            // old adapter stays in use.
            if (graphics != null && adapter != owner.Config.Adapter && sessions.Count == 0)
            { graphics.Dispose(); graphics = null; }
            if (graphics == null) graphics = new GpuGraphics(adapter = owner.Config.Adapter);
            Camera camera = tile.Camera;
            // V380 cameras share one session per URL across tiles. Others get one session per
            // camera and tile: camera 7 in tile 3 uses "tile:7:3", so two tiles showing camera 7
            // decode it twice.
            string key = camera.Kind == "V380"
                ? "v380:" + camera.Url
                : "tile:" + camera.Id + ":" + tile.Index;
            Playback playback;
            if (!sessions.TryGetValue(key, out playback))
            {
                playback = new Playback { Key = key, SourceCamera = camera };
                try
                {
                    if (camera.Kind == "V380")
                    {
                        playback.V380Url = camera.Url;
                        // Keep the LAN stream on lavf. The shared D3D11 renderer uploads CPU
                        // frames reliably, while releasing all lease references on Dispose.
                        address = V380Hub.Acquire(camera.Url);
                    }
                    // The USB flag passed here is true only for a USB camera when not in preview
                    // mode.
                    playback.Player = new Player(IntPtr.Zero, owner.Config.Adapter, camera.AllowCpu, camera.Kind == "USB" && !usbPreview, camera.Kind == "V380", camera.UsbOptions, 0, owner.Config.BufferMilliseconds, true);
                    playback.Renderer = new MpvGpuRender(graphics, playback.Player);
                    playback.Player.Load(address);
                    // The session is registered only after player, renderer and load have all
                    // succeeded, so a failure leaves no entry. The catch undoes the steps in
                    // reverse and releases the V380 lease.
                    sessions.Add(key, playback);
                }
                catch
                {
                    if (playback.Renderer != null) playback.Renderer.Dispose();
                    if (playback.Player != null) playback.Player.Dispose();
                    if (playback.V380Url != null) V380Hub.Release(playback.V380Url);
                    throw;
                }
            }
            // Every tile gets its own view even when the session is shared. The surface switches
            // to GPU output only after the binding is recorded.
            Binding binding = new Binding { Tile = tile, Playback = playback,
                View = graphics.CreateView(tile.Surface) };
            playback.Views.Add(binding);
            bindings.Add(tile, binding);
            if (tile.Surface is GpuSurface gpuSurface) gpuSurface.SetGpuOutput(true);
            return playback.Player;
        }

        /// <summary>
        /// Returns a completed task unless this was the session's last view. In that case the task
        /// finishes once the player has been disposed on the thread pool.
        /// </summary>
        public System.Threading.Tasks.Task Detach(Tile tile)
        {
            Binding binding;
            if (!bindings.TryGetValue(tile, out binding)) return System.Threading.Tasks.Task.FromResult(0);
            bindings.Remove(tile);
            // The GDI surface must resume background painting before the decoder is released.
            if (tile.Surface is GpuSurface gpuSurface) gpuSurface.SetGpuOutput(false);
            Playback playback = binding.Playback;
            playback.Views.Remove(binding);
            binding.View.Dispose();
            // Other tiles still show this session, so the decoder stays open.
            if (playback.Views.Count > 0) return System.Threading.Tasks.Task.FromResult(0);
            sessions.Remove(playback.Key);
            // The renderer is disposed on the UI thread while its player still exists, because the
            // render context was created on that player. Only the player's own disposal moves off
            // the UI thread.
            playback.Renderer.Dispose();
            if (playback.V380Url != null) V380Hub.Release(playback.V380Url);
            return System.Threading.Tasks.Task.Run(() => playback.Player.Dispose());
        }

        /// <summary>
        /// Full-size copy of the session's latest frame. Returns null when the tile has no binding
        /// or no frame has been rendered yet.
        /// </summary>
        public System.Drawing.Bitmap Capture(Tile tile)
        { Binding b; return bindings.TryGetValue(tile, out b) ? b.Playback.Renderer.Capture() : null; }

        /// <summary>Low-cost scaled image of latest source, independent of window/control size.</summary>
        public System.Drawing.Bitmap CapturePreview(Tile tile)
        {
            Binding b;
            return bindings.TryGetValue(tile, out b) && b.Playback.Renderer.Image != null
                ? graphics.CapturePreview(b.Playback.Renderer.Image, b.Playback.Renderer.Width,
                    b.Playback.Renderer.Height, tile.Camera) : null;
        }

        /// <summary>
        /// Size.Empty for an unbound tile, and 0x0 until the first sized frame arrives.
        /// </summary>
        public System.Drawing.Size FrameSize(Tile tile)
        { Binding b; return bindings.TryGetValue(tile, out b) ? new System.Drawing.Size(b.Playback.Renderer.Width, b.Playback.Renderer.Height) : System.Drawing.Size.Empty; }

        /// <summary>
        /// DateTime.MinValue for an unbound tile, which is older than any real frame time.
        /// </summary>
        public DateTime LastFrame(Tile tile)
        { Binding b; return bindings.TryGetValue(tile, out b) ? b.Playback.Renderer.LastFrameUtc : DateTime.MinValue; }

        /// <summary>Posts completed decoder frames to their windows; rendering must not wait for a frame.</summary>
        private void Pump()
        {
            if (disposed) return;
            // Iterates a snapshot so the loop is unaffected by sessions being added or removed
            // while it runs.
            foreach (Playback playback in sessions.Values.ToArray())
            {
                try
                {
                    playback.Player.Poll();
                    // Once per start, if no picture arrived within two seconds, ask the
                    // encoder for a new reference frame. Do not repeat this on every poll.
                    if (!playback.Player.HasPicture
                        && playback.SourceCamera.Kind != "V380"
                        && playback.SourceCamera.Kind != "USB"
                        && playback.SourceCamera.DeviceService != ""
                        && (DateTime.UtcNow - playback.Player.Started).TotalSeconds > 2.0
                        && playback.SynchronizeForStart != playback.Player.Started)
                    {
                        playback.SynchronizeForStart = playback.Player.Started;
                        RequestFirstFrame(playback);
                    }
                    // A session is blank when every view is disposed, hidden, without a form or in
                    // a minimized form. Output is skipped only if it is blank and no tile is busy
                    // with media.
                    bool blank = playback.Views.All(v => v.Tile.IsDisposed || !v.Tile.Surface.Visible
                        || v.Tile.Surface.FindForm() == null || v.Tile.Surface.FindForm().WindowState == System.Windows.Forms.FormWindowState.Minimized);
                    bool idle = playback.Views.All(v => !v.Tile.MediaBusy);
                    // Drain libmpv's last frame even when no visible window wants output.
                    long before = playback.Renderer.SkippedFrames;
                    bool rendered = playback.Renderer.Pump(blank && idle);
                    SkippedFrames += playback.Renderer.SkippedFrames - before;
                    if (!rendered) continue;
                    RenderedFrames++;
                    foreach (Binding view in playback.Views.ToArray())
                    {
                        // Applies the same visibility test per view, so hidden views are passed
                        // over while visible views of the same session still present.
                        if (view.Tile.IsDisposed || !view.Tile.Surface.Visible
                            || view.Tile.Surface.FindForm() == null
                            || view.Tile.Surface.FindForm().WindowState == System.Windows.Forms.FormWindowState.Minimized) continue;
                        // Only this error code is swallowed, and only for this view. Any other
                        // error reaches the outer catch.
                        try { graphics.Present(view.View, playback.Renderer.Image, playback.Renderer.Width,
                            playback.Renderer.Height, view.Tile.Camera, owner.OutageNeedsWatermark); }
                        catch (SharpDX.SharpDXException ex) when (ex.ResultCode.Code == -2005270518)
                        { /* That surface is still drawing; the others remain uninterrupted. */ }
                    }
                }
                catch (Exception)
                {
                    // A GPU device loss affects only this shared session.
                    foreach (Binding view in playback.Views.ToArray())
                    {
                        // Any failure in this session records a diagnostic and requests a
                        // reconnect for each of its tiles. Other sessions continue in the same
                        // loop.
                        view.Tile.LastDiagnostic = "GPU-Ausgabe wird erneut verbunden.";
                        view.Tile.RequestGpuReconnect();
                    }
                }
            }
        }

        public void Dispose()
        {
            // Runs only once. The flag also stops Attach, later timer ticks and pending
            // first-frame requests.
            if (disposed) return;
            disposed = true;
            pump.Stop(); pump.Dispose();
            // Detach removes entries from bindings, so a copy of the keys is iterated. Player
            // disposal tasks continue without being awaited.
            foreach (Tile tile in bindings.Keys.ToArray()) Detach(tile);
            // Graphics is released last, after every renderer and view on its device.
            if (graphics != null) { graphics.Dispose(); graphics = null; }
        }

        private async System.Threading.Tasks.Task RequestFirstFrame(Playback playback)
        {
            // Waits for one of the three shared slots. The finally releases it on every path,
            // including the early returns.
            await synchronizeSlots.WaitAsync();
            try
            {
                if (disposed || playback.Player.Ended) return;
                // The request runs on a pool thread with a copy of the identifying fields and
                // stream variants, so it never reads the live camera object while the UI may
                // change it.
                Camera live = playback.SourceCamera, snapshot = new Camera {
                    Id = live.Id, Secret = live.Secret, DeviceService = live.DeviceService,
                    StreamVariants = live.StreamVariants.Select(v => new StreamVariant {
                        Secret = v.Secret, Width = v.Width, Height = v.Height,
                        ProfileToken = v.ProfileToken, MediaEndpoint = v.MediaEndpoint }).ToList()
                };
                string requestedSecret = live.Secret, address = playback.Player.SourceAddress;
                Onvif.SynchronizationResult result = await System.Threading.Tasks.Task.Run(
                    () => Onvif.RequestFirstFrame(snapshot, address));
                // The continuation resumes on the UI thread that started the call. The wall or the
                // form may have closed while the request ran.
                if (disposed || owner.IsDisposed) return;
                // Profiles are stored only if the camera's Secret is unchanged since the request
                // began. Results obtained with an earlier Secret are dropped.
                if (result.Profiles != null && live.Secret == requestedSecret)
                    owner.RememberStreamProfiles(live, result.Profiles);
                StreamDiagnostics.Write(live, "first_frame_request", result.Requested
                    ? "ONVIF synchronization point requested; encoder settings unchanged."
                    : "Camera did not confirm synchronization point.");
            }
            catch { /* Delayed diagnostics must never disturb the shared decoder. */ }
            finally { synchronizeSlots.Release(); }
        }
    }

    /// <summary>Persisted window placement of the display workspace.</summary>
    public sealed class WorkspaceState
    {
        public bool Maximized, Fullscreen;
        public int X = int.MinValue, Y = int.MinValue, Width = 1600, Height = 950;
    }

    /// <summary>Cached storage metrics.</summary>
    public sealed class RecordingMetrics
    {
        /// <summary>
        /// FreeBytes starts at -1, a value no real free-space figure can take.
        /// </summary>
        public long Bytes, FreeBytes = -1;
    }

    /// <summary>One native top-level camera window outside the dense tile matrix.</summary>
    public sealed class FloatingViewState
    {
        public int Slot, X, Y, Width = 480, Height = 360;
        public bool TopMost = true;
        public string CameraId = "";
    }

    /// <summary>Double-buffered status label that avoids flicker.</summary>
    public sealed class QuietStatusLabel : System.Windows.Forms.Label
    {
        public QuietStatusLabel()
        {
            // Sets both the property and the explicit styles. With AllPaintingInWmPaint,
            // background erasing is done in the paint pass and drawn through the buffer, so
            // frequent text changes do not flicker.
            DoubleBuffered = true;
            SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer
                | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
        }
    }

    /// <summary>Suppresses automatic GDI backing stores so Direct3D 11 owns the display surface.</summary>
    public sealed class GpuSurface : System.Windows.Forms.Panel
    {
        /// <summary>
        /// True while Direct3D presents into this window. Every GDI painting path checks it.
        /// </summary>
        private bool gpuOutput;

        public GpuSurface()
        {
            // The panel remains a normal child window, but we own the exact painting
            // contract.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint
                | System.Windows.Forms.ControlStyles.Opaque
                | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            // Double buffering stays off, since a GDI back buffer would be copied over the
            // GPU-presented pixels on each paint.
            SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, false);
            BackColor = System.Drawing.Color.Black;
        }

        /// <summary>Switches GDI painting off while the GPU owns the surface.</summary>
        public void SetGpuOutput(bool active)
        {
            // Switching GPU output off invalidates the window so the black fill replaces the last
            // GPU frame. Switching it on needs no repaint.
            gpuOutput = active;
            // No GDI background is painted atop the GPU-owned swap chain.
            if (!active) Invalidate();
        }

        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
            if (!gpuOutput) base.OnPaintBackground(e);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // With GPU output active, painting does nothing and leaves the presented frame
            // untouched.
            if (!gpuOutput) e.Graphics.Clear(BackColor);
        }

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // The GPU output owns every pixel. Do not let GDI
            // erase a newly exposed region afterwards.
            if (gpuOutput && message.Msg == 0x14)
            {
                // Marks the message as handled without passing it on, so no default handling runs
                // while GPU output is active.
                message.Result = new System.IntPtr(1);
                return;
            }
            base.WndProc(ref message);
        }
    }

    /// <summary>Licence endpoint and verification key constants.</summary>
    internal static class LicenseConfig
    {
        public const string BaseUrl = "https://licenses.selderia.com";
        public const string Product = "camera-wall";
        public const string KeyId = "selderia-license-2026-01";
        /// <summary>
        /// The XML holds only a modulus and an exponent, which is a public RSA key with no private
        /// part.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Modulus>scuhwc1Ntz24QxmHhuT25txyxncmkWxBg5aTApAgH4VI/O6ueEjKfbkc3Cvdjw4G4hqHOqD/OXbU6Rzsdh1k0UiwK0SazngHK2CSwQeav5ZdCDcwnR84gg1riv60rQQfAZz/HF7PWG4n+1wsQCnosmqU9tKPgBXTmYQKdvI3AIoFVkV/6B/QVIgTMBVEgockJrHG8XlQySf/dgA11PsUBJ88NP3uRqVnOaYEOCqzMh+zn+QN+RJNY904bt4WZJ5S5WGCh0ZyV9iH/BqNUXeoCMOQkNHqX7CJZnMAz5PpBOrvFhXRVuvDRpn9tHepOV9QvbbMiTPTO/GtRWMngeDlrWCsNy+eiZHgoxueACvGjGDtFDYrtakQ7+YxpytzPHDf0wRc4xg1BErHCd8XDdt2Pse+jUWQUmJBAXfS0BE3FQDukjAYrYKpl2z0af+nVRHaNdi9b9tuHYypz6eWu+gk1BId4RQuFjDUaL5cGrH0c8TxgTi1zpLbov/Y54TBL39/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string Version = "2.2.3";
    }
}
