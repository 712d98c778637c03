/*
 * Runs one grid tile for one camera. The tile binds a camera, asks the owning form for a player,
 * and on every Tick polls that player. Each Tick decides whether the stream is ready, should be
 * retried later, should drop from a reduced stream back to the camera's main URL, or must stop
 * because GPU decoding is missing. PresentationAddress picks the stream address from the surface
 * size, and SetHighQuality reloads the running player only when that choice changes. Stop hands
 * the old player to a background teardown whose task Start waits for, so a new player never
 * overlaps the old one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace CalsaLor {

public partial class Tile : Panel {
public string LastStatus = "";
public string LastDiagnostic = "";
/// <summary>
/// Holds the reduced stream address that showed no video. It is reported to the owner only after
/// the main stream later decodes in hardware, so a camera that fails on every stream does not mark
/// the variant unusable.
/// </summary>
string pendingUnavailableOverview = "";
/// <summary>
/// Starts as an already completed task so the first Start can go ahead. Stop replaces it with the
/// pending teardown of the old player.
/// </summary>
public Task DisposeTask = Task.FromResult(0);
public int Index;
public Camera Camera;
public Player Player;
public Panel Surface;
public Label Header, Status;
/// <summary>
/// UTC time at which Tick restarts a stopped player. DateTime.MinValue means no retry is scheduled.
/// </summary>
public DateTime RetryAt;
/// <summary>
/// Set when a start cannot succeed without user action. Start and Tick then do nothing until Bind
/// or the reconnect menu item clears it.
/// </summary>
public bool Blocked;
MainForm owner;
Point mouseDown;
bool cropped;
bool readyReported;
/// <summary>
/// Drives the retry delay in RetryStream and is capped at 5.
/// </summary>
int retryCount;
/// <summary>
/// Set only for V380 cameras while a player runs; Tick asks V380Hub for errors on this address.
/// </summary>
string v380Url;
/// <summary>
/// Address actually loaded into the player. It is compared with Camera.Url to detect a reduced
/// stream, and with each new choice to avoid needless reloads.
/// </summary>
string loadedPresentation = "";
string reconnectHint = "";
bool dragSource;
bool dragTarget;
Button photoButton;
Button recordButton;
Button ptzButton;
public RecordingSession Recording;
public bool MediaBusy; internal Label DemoHint;
/// <summary>
/// Last value passed to SetHighQuality. While true, PresentationAddress always returns the main
/// URL.
/// </summary>
bool highQuality;
/// <summary>
/// Once set, PresentationAddress returns the main URL until the next Bind clears it.
/// </summary>
bool overviewFailed;
RecordingMetrics recordingMetrics = new RecordingMetrics();
public Tile(MainForm form, int index){
owner = form; Index = index;
BackColor = Theme.Card;
Padding = new Padding(1);
Margin = new Padding(3);
Dock = DockStyle.Fill;
AllowDrop = true;
Surface = new GpuSurface {
Dock = DockStyle.Fill,
BackColor = Color.Black,
AllowDrop = true
};
Header = new Label {
Dock = DockStyle.Top,
Height = 28,
ForeColor = Theme.Text,
TextAlign = ContentAlignment.MiddleLeft,
AutoEllipsis = true,
Cursor = Cursors.SizeAll,
Padding = new Padding(6, 0, 30, 0)
};
Status = new QuietStatusLabel {
Dock = DockStyle.Bottom,
Height = 23,
TextAlign = ContentAlignment.MiddleLeft,
ForeColor = Theme.Muted,
Padding = new Padding(6, 0, 0, 0),
AutoEllipsis = true
};
var zoom = Theme.Button("□", (s,e) => owner.Zoom(this));
zoom.AutoSize = false;
zoom.Size = new Size(25, 25);
zoom.Anchor = AnchorStyles.Top | AnchorStyles.Right;
zoom.Location = new Point(Width - 28, 1);
Header.Controls.Add(zoom);
Header.Resize += (s,e)=>{ zoom.Left = Header.Width - 27; };
// Surface is added first so the Fill-docked surface is laid out last and gets only the space left
// by Header (top) and Status (bottom).
Controls.Add(Surface);
Controls.Add(Status);
Controls.Add(Header);
Header.MouseDown += (s,e)=> mouseDown = e.Location;
Header.MouseMove += (s,e)=>{
// A drag starts only with the left button held, after more than 6 pixels of movement (sum of X and
// Y distance), and only on an occupied tile. The payload "slot:" plus the index comes back through
// owner.Drop on the target tile.
if(e.Button == MouseButtons.Left && (Math.Abs(e.X - mouseDown.X) + Math.Abs(e.Y - mouseDown.Y) > 6) && Camera != null) owner.BeginCameraDrag(Header, "slot:" + Index, this, Camera);
};
Header.DoubleClick += (s,e)=> owner.Zoom(this);
Surface.DoubleClick += (s,e)=> owner.Zoom(this);
Surface.Resize += (s,e)=> owner.QueueQualityChoice();
// Every visible part takes drop events, because drag events go to the child control under the
// cursor, not to the panel.
foreach(Control c in new Control[]{this,Surface,Header,Status}){
c.AllowDrop = true;
c.DragEnter += (s,e)=>{
if(e.Data.GetDataPresent(DataFormats.Text)){ e.Effect = DragDropEffects.Move; SetDragHighlight(true); }
};
c.DragLeave += (s,e)=> SetDragHighlight(false);
c.DragDrop += (s,e)=>{ SetDragHighlight(false); owner.Drop(Index, (string)e.Data.GetData(DataFormats.Text)); };
}
var menu = new ContextMenuStrip();
menu.Items.Add("Großansicht / zurück", null, (s,e)=> owner.Zoom(this));
var rotate = new ToolStripMenuItem("Bild drehen");
rotate.DropDownItems.Add("90° nach rechts", null, (s,e)=> owner.Rotate(this, 90, false));
rotate.DropDownItems.Add("90° nach links", null, (s,e)=> owner.Rotate(this, -90, false));
rotate.DropDownItems.Add("180° drehen", null, (s,e)=> owner.Rotate(this, 180, false));
rotate.DropDownItems.Add("Originalausrichtung", null, (s,e)=> owner.Rotate(this, 0, true));
menu.Items.Add(rotate);
// Blocked is cleared first because Start refuses blocked tiles. Stop runs before Start because
// Start returns early while a Player exists.
menu.Items.Add("Neu verbinden", null, (s,e)=> { Blocked = false; Stop(); Start(); });
var detach = new ToolStripMenuItem(I18n.T("Fenster herauslösen"), null, (s,e)=> owner.ToggleFloatingTile(this));
menu.Items.Add(detach);
var pinFloating = new ToolStripMenuItem("Immer im Vordergrund", null, (s,e)=> owner.ToggleFloatingPinned(this));
menu.Items.Add(pinFloating);
// Menu text, visibility and the check mark are refreshed on each opening, because the floating
// state can change between openings.
menu.Opening += (s,e)=>{ I18n.SetMenuText(detach, owner.IsFloatingTile(this) ? "Zurück ins Raster" : "Fenster herauslösen"); pinFloating.Visible = owner.IsFloatingTile(this); pinFloating.Checked = owner.FloatingPinned(this); };
menu.Items.Add("Kamera bearbeiten", null, (s,e)=> { if(Camera != null) owner.Edit(Camera); });
menu.Items.Add("Feld leeren", null, (s,e)=> owner.ConfirmClear(Index));
Header.ContextMenuStrip = menu;
Status.ContextMenuStrip = menu;
Surface.ContextMenuStrip = menu;
// These calls run after the base menu exists: InitTileFeatures inserts items at its top and
// resizes the header built above.
InitTileFeatures(zoom, menu);
InitOutageDisplay();
InitLiveStatus();
InitRecordingInfo();
}
/// <summary>
/// Example: index 0, a camera named Gate rotated 90 gives "01   Gate · 90°". An empty tile shows
/// the drag hint instead.
/// </summary>
public void UpdateHeader(){ Header.Text = (Index+1).ToString("00") + "   " + (Camera == null ? "Freies Feld · Kamera hierher ziehen" : Camera.Name) + ((Camera != null && Camera.Rotation != 0) ? " · " + Camera.Rotation + "°" : ""); }
/// <summary>
/// Resets every per-camera stream choice (outage frame, reduced-stream fallbacks, retry timer), so
/// a newly bound camera tries the reduced stream again. It does not touch Player.
/// </summary>
public void Bind(Camera cam){ pendingUnavailableOverview = ""; lastLiveCached = DateTime.MinValue; reconnectHint = ""; ResetOutage(); overviewFailed = false; highQuality = false; loadedPresentation = ""; Camera = cam; Blocked = false; RetryAt = DateTime.MinValue; UpdateHeader(); UpdateFeatureButtons(); SetStatus(cam == null ? "Kamera aus der Liste hierher ziehen" : "Verbindung wird aufgebaut …", Theme.Muted); }
public void Start(){
if(Camera == null || Player != null || Blocked) return;
// While the previous player is still tearing down, this schedules a retry in 250 ms through Tick
// instead of waiting on the UI thread.
if(!DisposeTask.IsCompleted){ RetryAt=DateTime.UtcNow.AddMilliseconds(250); return; }
if(!owner.CanShowCamera(this)){ owner.HoldForDemo(this); return; }
if(string.IsNullOrEmpty(Camera.Url)){ Blocked=true; SetStatus("Stream/Zugang fehlt · Kamera bearbeiten", Theme.Warn); return; }
try{
cropped = false; readyReported = false;
// During a USB recording preview, the recording's preview address is played instead of the camera
// stream.
bool preview = Recording != null && Recording.UsbPreview;
string presentation = preview ? Recording.PreviewUrl : PresentationAddress();
if(Camera.Kind=="V380") v380Url = presentation;
Player = owner.AttachGpu(this, presentation, preview);
loadedPresentation = presentation;
}catch(Exception ex){ Blocked=true; SetStatus(ex.Message, Theme.Warn); Stop(); ShowOutage(); }
}
public void Stop(){
// Reading LastLiveUtc refreshes lastLiveCached from the owner's GPU timestamp before the player is
// detached.
var lastLive = LastLiveUtc;
Player old=Player;
if(old!=null && Camera!=null) StreamDiagnostics.Write(Camera,"stop",Environment.StackTrace);
// Player is cleared before teardown so Tick and Start see the tile as stopped at once.
Player = null;
if(old!=null && Camera!=null && Camera.Kind=="USB") LastDiagnostic=old.Logs;
// Stopping the player ends any recording. The field is cleared before Dispose so RecordingStyle
// shows no recording.
if(Recording!=null){ var record=Recording; Recording=null; record.Dispose(); RecordingStyle(); }
v380Url = null;
// GPU render output is detached through the owner; other players are disposed on the thread pool.
// Start waits on the stored task either way.
if(old!=null) DisposeTask = old.RenderApiOutput ? owner.DetachGpu(this) : Task.Run(()=>old.Dispose());
}
public void SetStatus(string text, Color color){
LastStatus = text;
FriendlyStatus(text, color);
}
/// <summary>
/// The order of checks matters. V380 errors and an ended player come first, then the 6 s no-video
/// check on a reduced stream, then the 25 s load timeout, then the 12 s grace period for the GPU
/// decoder, and finally the status and fallback chain.
/// </summary>
public void Tick(){
if(Camera == null) return;
if(Player == null){
// Restarts only when a retry was scheduled and its time has passed.
if(!Blocked && RetryAt != DateTime.MinValue && DateTime.UtcNow >= RetryAt) Start();
return;
}
if(v380Url != null){
string v380Error = V380Hub.Error(v380Url);
if(v380Error != ""){ RetryStream(v380Error); return; }
}
Player.Poll();
if(Player.Ended){
RetryStream("end_reason=" + Player.EndReason + " error=" + Player.EndError + " " + Player.Error);
return;
}
// If a reduced stream shows no picture after 6 s, its address is remembered and overviewFailed is
// set. Calling SetHighQuality with the unchanged flag re-evaluates the address, which is now
// Camera.Url, and reloads the same player.
if(UsingOverview && !Player.HasPicture && (DateTime.UtcNow - Player.Started).TotalSeconds > 6){
pendingUnavailableOverview=loadedPresentation;
StreamDiagnostics.Write(Camera,"overview_no_video","No video in overview stream; trying original quality.");
overviewFailed=true;
SetHighQuality(highQuality);
return;
}
if(!Player.FileLoaded){
if((DateTime.UtcNow - Player.Started).TotalSeconds>25) RetryStream("load_timeout");
return;
}
// Software decoding during the first 12 s counts as the GPU decoder still starting, so only the
// status changes. After 12 s this falls through to the chain below.
if(Player.HasPicture && !Player.Hardware && !Player.Raw && !Camera.AllowCpu && (DateTime.UtcNow - Player.Started).TotalSeconds<12){ SetStatus("GPU-Decoder wird vorbereitet …", Theme.Muted); return; }
if(Player.HasPicture){
// Stall check: it fires only when the player has run over 25 s and no GPU frame has arrived for
// over 25 s. While no frame was ever recorded (MinValue), it never fires.
if(LastLiveUtc != DateTime.MinValue && (DateTime.UtcNow - Player.Started).TotalSeconds > 25 && (DateTime.UtcNow - LastLiveUtc).TotalSeconds > 25) { RetryStream("frame_timeout"); return; }
HideOutage();
if(!readyReported){ readyReported = true; StreamDiagnostics.Write(Camera,"ready","codec=" + Player.Get("video-format") + " hwdec=" + Player.Get("hwdec-current") + " resolution=" + Player.Get("video-out-params/w") + "x" + Player.Get("video-out-params/h")); }
// After 10 s of running with a picture, the retry delay starts from the bottom again.
if((DateTime.UtcNow - Player.Started).TotalSeconds >= 10) retryCount = 0;
// The crop is applied once per load, and only for a grid of more than one cell (2 columns by 2
// rows gives 4). With RenderApiOutput the player is not cropped here, but cropped is still set.
if(!cropped && Camera.CropColumns * Camera.CropRows > 1) {
if(!Player.RenderApiOutput) Player.Crop(Camera.CropColumns, Camera.CropRows, Camera.CropIndex);
cropped = true;
}
string codec = Player.Get("video-format");
string size = Player.Get("video-out-params/w") + "×" + Player.Get("video-out-params/h");
int sourceWidth, sourceHeight;
// Example: a 3840×2160 source with 2 columns, 2 rows and CropIndex 1 shows "1920×1080 · Ausschnitt
// 2".
if(cropped && int.TryParse(Player.Get("video-params/w"), out sourceWidth) && int.TryParse(Player.Get("video-params/h"), out sourceHeight)) size = (sourceWidth / Camera.CropColumns) + "×" + (sourceHeight / Camera.CropRows) + " · Ausschnitt " + (Camera.CropIndex + 1);
// The failed reduced stream is reported only once the main stream decodes in hardware.
if(Player.Hardware && pendingUnavailableOverview != "" && !UsingOverview){ owner.RememberUnavailableOverview(Camera, pendingUnavailableOverview); pendingUnavailableOverview=""; }
// FriendlyStatus matches these status texts by their prefixes, so changing their wording changes
// what the status line shows.
if(Player.Hardware) SetStatus("GPU · " + Player.Get("hwdec-current") + " · " + size, Theme.Accent);
else if(Player.Raw) SetStatus("GPU-Ausgabe · unkomprimiertes Video · " + size, Theme.Accent);
else if(Camera.AllowCpu) SetStatus("CPU-Dekodierung freigegeben · " + codec + " · " + size, Theme.Warn);
else if(UsingOverview){ StreamDiagnostics.Write(Camera,"overview_gpu_unavailable","codec=" + codec + "; switching to main stream without CPU fallback"); overviewFailed=true; owner.RejectOverviewGpu(Camera, loadedPresentation); SetHighQuality(highQuality); }
else { SetStatus("GPU-Dekodierung für " + codec + " nicht verfügbar · gestoppt", Theme.Warn); Blocked=true; Stop(); ShowOutage(); }
} else if((DateTime.UtcNow - Player.Started).TotalSeconds > 25) RetryStream("no_picture_timeout");
}
/// <summary>
/// Reduced-stream failures switch straight to the main URL on the same player, with no backoff.
/// Other failures schedule a restart.
/// </summary>
void RetryStream(string reason){
reconnectHint = ConnectionHint(reason + (Player == null ? "" : Player.Logs));
ShowOutage();
if(UsingOverview){ overviewFailed=true; SetHighQuality(highQuality); return; }
// A player that ran at least 10 s and reported ready resets the counter, so an outage after a
// stable period waits only 3 s.
if(Player != null && (DateTime.UtcNow - Player.Started).TotalSeconds >= 10 && readyReported) retryCount = 0;
// Delay by count: 1 gives 3 s, 2 gives 6 s, 3 gives 9 s, 4 gives 12 s, and 5 or more gives 15 s.
retryCount = Math.Min(5, retryCount + 1); int seconds = Math.Min(15, retryCount * 3);
StreamDiagnostics.Write(Camera,"interrupted",reason+"\n"+(Player==null ? "" : Player.Logs));
RetryAt = DateTime.UtcNow.AddSeconds(seconds);
Blocked=false;
// Stop clears Player, so the next Tick takes the Player == null path and restarts once RetryAt has
// passed.
Stop();
SetStatus(I18n.T("Stream unterbrochen") + " · " + I18n.T("Neuer Versuch in") + " " + seconds + " s", Theme.Warn);
}
protected override void Dispose(bool disposing){ if(disposing){ Stop(); ResetOutage(); } base.Dispose(disposing); }
/// <summary>
/// The red frame shows while the tile is either being dragged or hovered by a drag. Both setters
/// share this, so clearing one state keeps the other's highlight.
/// </summary>
public void SetDragHighlight(bool value){
dragTarget=value;
bool red=dragSource || dragTarget;
BackColor = red ? Color.Red : Theme.Card;
Padding = new Padding(red ? 3 : 1);
Header.BackColor = red ? Color.FromArgb(120,20,25) : Theme.Card;
Invalidate();
}
public void SetDragSource(bool value){
dragSource=value;
SetDragHighlight(dragTarget);
}
/// <summary>
/// Grows the header and reserves 150 px of right padding for four buttons placed 41 px apart from
/// the right edge. The three action items go to the top of the context menu.
/// </summary>
void InitTileFeatures(Button zoom, ContextMenuStrip menu) {
Header.Height = 38;
Header.Padding = new Padding(6, 0, 150, 0);
zoom.MinimumSize = Size.Empty;
zoom.Size = new Size(25, 32);
zoom.Top = 3;
photoButton = SmallButton("Foto", async ()=>await owner.CapturePhoto(this));
recordButton = SmallButton("REC", async ()=>await owner.ToggleRecordingAsync(this));
ptzButton = SmallButton("PTZ", async ()=>await owner.OpenPtzAsync(this));
foreach(Button button in new[]{ photoButton, recordButton, ptzButton }) Header.Controls.Add(button);
// Example: a 400 px header places zoom at 374, PTZ at 335, REC at 294 and Foto at 253.
Action layout = () => { zoom.Left = Header.Width - 26; ptzButton.Left = Header.Width - 65; recordButton.Left = Header.Width - 106; photoButton.Left = Header.Width - 147; };
Header.Resize += (s,e) => layout();
layout();
ToolTip tips = new ToolTip();
tips.SetToolTip(photoButton, "Foto in Kameraauflösung speichern");
tips.SetToolTip(recordButton, "Aufnahme starten / stoppen");
tips.SetToolTip(ptzButton, "Kamera schwenken, neigen oder zoomen, falls unterstützt");
menu.Items.Add("Speicherorte für diese Kamera", null, (s,e) => owner.CameraStorage(Camera));
menu.Items.Insert(0, new ToolStripMenuItem("Foto speichern", null, async (s,e) => await owner.CapturePhoto(this)));
menu.Items.Insert(1, new ToolStripMenuItem("Aufnahme starten / stoppen", null, async (s,e) => await owner.ToggleRecordingAsync(this)));
menu.Items.Insert(2, new ToolStripMenuItem("PTZ-Steuerung", null, async (s,e) => await owner.OpenPtzAsync(this)));
}
Button SmallButton(string text, Action action){
Button button = new CameraActionButton(text);
button.Click += (s,e) => action();
button.MinimumSize = Size.Empty;
button.AutoSize = false;
button.Size = new Size(36, 32);
button.Top = 3;
button.Padding = Padding.Empty;
button.Margin = Padding.Empty;
button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
button.Font = new Font("Segoe UI", 8F);
return button;
}
public void RecordingStyle(){
// The cast holds because recordButton is always created by SmallButton as a CameraActionButton.
if(recordButton != null){ bool active = Recording != null; recordButton.BackColor = active ? Color.Red : Theme.Card; ((CameraActionButton)recordButton).Active = active; recordButton.Invalidate(); }
UpdateRecordingInfo();
owner.RefreshRecordingBadges();
}
public void SetMediaBusy(bool busy){ MediaBusy=busy; UpdateFeatureButtons(); }
public void UpdateFeatureButtons(){
if(photoButton != null) photoButton.Enabled = Camera != null && !MediaBusy;
if(recordButton != null) recordButton.Enabled = Camera != null && !MediaBusy;
// PTZ is offered for V380 cameras and for non-USB cameras with a DeviceService.
if(ptzButton != null) ptzButton.Enabled = Camera != null && (Camera.Kind=="V380" || (Camera.Kind!="USB" && Camera.DeviceService != ""));
}
/// <summary>
/// True when the loaded address is a variant or the overview stream rather than the main URL. It is
/// false before anything is loaded, and always false for V380 and USB cameras.
/// </summary>
public bool UsingOverview { get { return Camera != null && Camera.Kind != "V380" && Camera.Kind != "USB" && loadedPresentation != "" && loadedPresentation != Camera.Url; } }
string PresentationAddress() {
if(Camera == null) return "";
// Returns the main URL when adaptive quality is off, high quality was requested, the reduced
// stream failed, the camera is USB or V380, or the picture is cropped.
if(!owner.Config.AdaptiveQuality || highQuality || overviewFailed || Camera.Kind=="USB" || Camera.Kind=="V380" || Camera.CropColumns * Camera.CropRows > 1) return Camera.Url;
// Clamping to 1 keeps the aspect division finite when the camera's full size is unknown or zero.
int nativeWidth = Math.Max(1, Camera.FullWidth), nativeHeight = Math.Max(1, Camera.FullHeight);
double sourceAspect = nativeWidth / (double)nativeHeight;
double neededWidth = Math.Max(1, Surface.ClientSize.Width), neededHeight = Math.Max(1, Surface.ClientSize.Height);
double temporaryValue;
// At 90° or 270° the picture is turned, so the needed width and height swap.
if(Camera.Rotation % 180 != 0){ temporaryValue = neededWidth; neededWidth = neededHeight; neededHeight = temporaryValue; }
// Fits the source aspect inside the surface. For a 800×300 surface and a 1920×1080 source, 800/300
// exceeds 1.78, so the width becomes 533 and the height stays 300. The 10 % margin then gives
// 587×330.
if(neededWidth / neededHeight > sourceAspect) neededWidth = neededHeight * sourceAspect; else neededHeight = neededWidth / sourceAspect;
neededWidth = Math.Ceiling(neededWidth * 1.1);
neededHeight = Math.Ceiling(neededHeight * 1.1);
// Keeps usable variants with at least 230400 pixels that cover the needed size, with the smallest
// by pixel count first.
StreamVariant[] variants = Camera.StreamVariants
.Where(v => !v.GpuRejected && !v.Unavailable && (long)v.Width * v.Height >= 230400 && v.Width >= neededWidth && v.Height >= neededHeight)
.OrderBy(v => (long)v.Width * v.Height).ToArray();
if(variants.Length > 0) return variants[0].Url;
if(!Camera.OverviewGpuRejected && !Camera.OverviewUnavailable && Camera.OverviewSecret != "" && (long)Camera.OverviewWidth * Camera.OverviewHeight >= 230400 && Camera.OverviewWidth >= neededWidth && Camera.OverviewHeight >= neededHeight) return Camera.OverviewUrl;
return Camera.Url;
}
/// <summary>
/// The flag is stored even without a player, so the next Start uses it. A running player is
/// reloaded only when the chosen address actually changes.
/// </summary>
public void SetHighQuality(bool high){
highQuality = high;
if(Camera == null || Player == null || Camera.Kind=="USB" || Camera.Kind=="V380") return;
string address = PresentationAddress();
if(address == loadedPresentation) return;
loadedPresentation = address;
cropped=false;
readyReported=false;
// Reloads in place. cropped and readyReported were reset so the crop and the ready diagnostics run
// again for the new stream.
Player.Load(address);
SetStatus(high ? "Hohe Auflösung wird geladen …" : "Übersichtsstream wird geladen …", Theme.Muted);
}
}
}
