/*
 * Keeps a small copy of the last good frame and shows it in an overlay on the surface while the
 * stream is down. It also turns the technical status text into short display text with the full
 * text in a tooltip, and runs the recording info bar with duration, file size and free space.
 * CacheLastFrame may be called often, but it captures at most every 10 s and only from a ready
 * picture.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;

namespace CalsaLor {

public partial class Tile : Panel {
OutageFrame outage;
Bitmap lastFrame;
DateTime lastFrameUtc;
public bool ShowingOutage { get { return outage != null && outage.Visible; } }
void InitOutageDisplay() {
outage = new OutageFrame { Visible = false };
Surface.Controls.Add(outage);
outage.DoubleClick += (s,e)=>owner.Zoom(this);
}
public void CacheLastFrame() {
if(Player == null || Player.Ended) return;
if(!Player.FileLoaded || !Player.HasPicture || !readyReported || outage == null) return;
if((DateTime.UtcNow - lastFrameUtc).TotalSeconds < 10) return;
// Without render API output, capture is skipped on surfaces larger than 1920×1080 pixels.
if(!Player.RenderApiOutput) { var surfaceSize = Surface.ClientSize; if((long)surfaceSize.Width * surfaceSize.Height > 1920L * 1080L) return; }
try {
using(Bitmap source = owner.CaptureFrame(this, true)) {
if(source == null) return;
using(Bitmap frame = (Bitmap)source.Clone()) {
if(frame == null) return;
// Scales down to fit 480×270 and never enlarges. For example, 1920×1080 gives 0.25 and 480×270,
// and 640×480 gives 0.5625 and 360×270.
double scale = Math.Min(1d, Math.Min(480d / frame.Width, 270d / frame.Height));
Bitmap preview = new Bitmap(Math.Max(1, (int)(frame.Width * scale)), Math.Max(1, (int)(frame.Height * scale)));
using(Graphics graphics = Graphics.FromImage(preview)) {
graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
graphics.DrawImage(frame, new Rectangle(0, 0, preview.Width, preview.Height));
}
// The new bitmap is swapped in before the old one is disposed, so the overlay never holds a
// disposed image.
Bitmap old = lastFrame;
lastFrame = preview;
lastFrameUtc = DateTime.UtcNow;
outage.Frame = preview;
outage.CapturedUtc = lastFrameUtc;
if(old != null) old.Dispose();
}
}
} catch { }
}
/// <summary>
/// Returns a clone that the caller owns and must dispose. Without a cached frame it falls back to a
/// live capture.
/// </summary>
public Bitmap CachedDragPreview(){ return lastFrame!=null?(Bitmap)lastFrame.Clone():owner.CaptureFrame(this,true); }
void ShowOutage() {
if(outage == null) return;
outage.Frame = lastFrame;
outage.CapturedUtc = lastFrameUtc;
outage.Watermark = owner.OutageNeedsWatermark;
outage.Visible = true;
outage.BringToFront();
outage.Invalidate();
}
void HideOutage(){ if(outage != null) outage.Visible = false; }
/// <summary>
/// Also clears the timestamp, so the next CacheLastFrame captures at once instead of waiting 10 s.
/// </summary>
void ResetOutage() {
HideOutage();
if(lastFrame != null) { lastFrame.Dispose(); lastFrame = null; }
lastFrameUtc = DateTime.MinValue;
if(outage != null) outage.Frame = null;
}
public void RequestGpuReconnect() {
if(Camera == null || Player == null) return;
RetryStream("gpu_render_restart");
}
DateTime lastLiveCached;
/// <summary>
/// Keeps the owner's last GPU frame time, so the value survives after the player is detached. It
/// stays MinValue until any frame has been seen.
/// </summary>
public DateTime LastLiveUtc { get { var gpu=owner.LastGpuFrame(this); if(gpu!=DateTime.MinValue) lastLiveCached=gpu; return lastLiveCached; } }
ToolTip liveTip;
void InitLiveStatus() {
liveTip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300 };
Disposed += (s,e)=>liveTip.Dispose();
}
/// <summary>
/// Access errors are checked before reachability. For example, "load_timeout" contains "timeout"
/// and gives "Kamera nicht erreichbar".
/// </summary>
string ConnectionHint(string reason) {
reason = (reason ?? "").ToLowerInvariant();
if(reason.Contains("401") || reason.Contains("403") || reason.Contains("unauthor") || reason.Contains("1011") || reason.Contains("1012") || reason.Contains("passwort")) return "Zugang prüfen";
if(reason.Contains("timeout") || reason.Contains("refused") || reason.Contains("unreachable") || reason.Contains("nicht erreichbar")) return "Kamera nicht erreichbar";
return "Verbindung unterbrochen";
}
void FriendlyStatus(string technical, Color color) {
string display = technical;
// Example: "GPU · <decoder> · 1920×1080" is shown as "Verbunden · GPU · 1920×1080", while the full
// text stays in the tooltip.
if(technical.StartsWith("GPU ·") || technical.StartsWith("GPU-Ausgabe ·") || technical.StartsWith("CPU-Dekodierung freigegeben")) {
Match resolution = Regex.Match(technical, @"\d+×\d+");
string mode = technical.StartsWith("CPU") ? "CPU" : (technical.StartsWith("GPU-Ausgabe") ? "USB · GPU" : "GPU");
display = I18n.T("Verbunden") + " · " + mode + (resolution.Success ? " · " + resolution.Value : "");
} else if(technical.StartsWith("Stream unterbrochen")) {
Match delay = Regex.Match(technical, @"\d+\s*s$");
// Uses the hint stored by RetryStream and the trailing seconds, such as "15 s", from the technical
// text.
display = I18n.T(reconnectHint == "" ? "Verbindung unterbrochen" : reconnectHint) + " · " + I18n.T("Neuer Versuch in") + " " + delay.Value;
if(LastLiveUtc != DateTime.MinValue) display += " · " + I18n.T("Letztes Livebild") + " " + LastLiveUtc.ToLocalTime().ToString("HH:mm:ss");
} else if(technical.Contains("GPU-Dekodierung für")) {
display = I18n.T("Grafikkarte oder Videoformat prüfen");
} else if(technical.Contains("Stream/Zugang fehlt")) {
display = I18n.T("Kamerazugang fehlt · Einstellungen prüfen");
}
// Text and color are assigned only when they change, so an unchanged status does not redraw the
// label.
if(Status.Text != display) Status.Text = display;
if(Status.ForeColor != color) Status.ForeColor = color;
if(liveTip != null) liveTip.SetToolTip(Status, technical + (LastLiveUtc == DateTime.MinValue ? "" : "\n" + I18n.T("Letztes Livebild") + ": " + LastLiveUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
}
Label recordingInfo;
void InitRecordingInfo() {
recordingInfo = new Label {
Dock = DockStyle.Bottom, Height = 22, ForeColor = Theme.Accent, BackColor = Theme.Card,
Padding = new Padding(6, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Visible = false
};
Controls.Add(recordingInfo);
}
/// <summary>
/// Below 1 GiB, sizes show in units of 1048576 bytes (52428800 gives "50.0 MB"). The decimal
/// separator follows the current culture.
/// </summary>
static string FileSize(long bytes) {
if(bytes < 1073741824) return (bytes / 1048576.0).ToString("0.0") + " MB";
return (bytes / 1073741824.0).ToString("0.0") + " GiB";
}
public void SetRecordingMetrics(RecordingSession session, RecordingMetrics metrics) {
// Metrics from a session that is no longer the tile's recording are ignored.
if(ReferenceEquals(Recording, session)) recordingMetrics = metrics;
}
public void UpdateRecordingInfo() {
if(recordingInfo == null) return;
recordingInfo.Visible = Recording != null;
if(Recording == null) { recordingMetrics = new RecordingMetrics(); return; }
TimeSpan elapsed = DateTime.UtcNow - Recording.Started;
if(elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
// Hours do not wrap, so 26 h 5 min 9 s shows "26:05:09".
string duration = ((int)elapsed.TotalHours).ToString("00") + ":" + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
recordingInfo.Text = "● REC · " + duration + " · " + FileSize(recordingMetrics.Bytes) + " · " + I18n.T("Frei") + ": " + (recordingMetrics.FreeBytes < 0 ? I18n.T("wird ermittelt") : FileSize(recordingMetrics.FreeBytes));
if(liveTip != null) { liveTip.SetToolTip(recordingInfo, recordingInfo.Text); liveTip.SetToolTip(recordButton, recordingInfo.Text + "\n" + Recording.Mode); }
// The background turns dark red only when free space is known (FreeBytes of zero or more) and
// below 512 × 1048576 bytes.
recordingInfo.BackColor = recordingMetrics.FreeBytes >= 0 && recordingMetrics.FreeBytes < 512L * 1048576 ? Color.FromArgb(90,22,25) : Theme.Card;
}
}
}
