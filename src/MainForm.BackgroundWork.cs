/*
 * Runs the main window's slower jobs: camera search over ONVIF and USB, starting and stopping
 * recordings per tile, PTZ control, applying license state to tiles, and update checks. Blocking
 * work goes through Task.Run so the UI thread stays responsive, and results come back to dialogs,
 * Config and the tiles. The shared flags recordingChange, pkChecking and updateChecking mark or
 * block overlapping runs. InitializeLicenseAsync has to finish awaiting the local license before
 * pkLicense is set, and RefreshLicenseState and the update check depend on that field.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.Net.Http;

namespace CalsaLor
{
    public partial class MainForm : Form
    {
        private async Task DiscoverCamerasAsync()
        {
            // The toolbar is disabled so a second search can't start meanwhile, and the finally
            // block re-enables it on every path, including failures.
            toolbar.Enabled = false;
            footer.Text = "Suche ONVIF-Geräte und USB-Kameras …";
            try
            {
                // ONVIF results come first, then USB results. ToList builds the whole list on the
                // worker thread, and an exception from either source reaches the catch below.
                var found = await Task.Run(() => Discovery.Onvif().Concat(Discovery.Usb()).ToList());
                using (var dialog = new DiscoveryDialog(found))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Selected != null)
                    {
                        FoundCamera discovered = dialog.Selected;
                        // USB finds are added at once with no settings dialog. One whose address
                        // already matches a configured camera's Url is skipped.
                        if (discovered.Kind == "USB")
                        {
                            if (!Config.Cameras.Any(c => c.Url == discovered.Address))
                            { var camera = new Camera { Name = discovered.Name, Kind = "USB" }; camera.Url = discovered.Address; Config.Cameras.Add(camera); Save(); RefreshList(); }
                        }
                        else
                        {
                            // A network find opens CameraDialog prefilled from the discovery, and
                            // the camera is added only when the dialog returns OK.
                            using (var d = new CameraDialog(null, discovered)) if (d.ShowDialog(this) == DialogResult.OK) { Config.Cameras.Add(d.Camera); Save(); RefreshList(); }
                        }
                    }
                }
            }
            catch { UiMessage.Show(this, "Gerätesuche fehlgeschlagen. Manuelle RTSP-Adressen können weiterhin eingetragen werden."); }
            finally { toolbar.Enabled = true; }
        }

        internal async Task ToggleRecordingAsync(Tile tile)
        {
            // MediaBusy stops a second toggle from starting while one is still awaiting.
            if (tile.Camera == null || tile.MediaBusy) return;
            tile.SetMediaBusy(true); recordingChange = true;
            try
            {
                if (tile.Recording != null)
                {
                    // Recording is cleared before disposal is awaited, so the tile already reads
                    // as not recording during the wait.
                    RecordingSession active = tile.Recording; tile.Recording = null; bool usb = active.UsbPreview;
                    // For a USB preview session the tile's player is stopped and its disposal
                    // awaited before the session is disposed. It restarts only if not suspended
                    // and the tile is visible.
                    if (usb) { tile.Blocked = true; tile.Stop(); await tile.DisposeTask; }
                    await Task.Run(() => active.Dispose());
                    tile.RecordingStyle(); if (usb) { tile.Blocked = false; if (!suspended && tile.Visible) tile.Start(); }
                    // A recording counts as saved only if the file exists and is longer than zero
                    // bytes.
                    Notice(File.Exists(active.FilePath) && new FileInfo(active.FilePath).Length > 0 ? "Aufnahme gespeichert: " + Path.GetFileName(active.FilePath) : "Aufnahme lieferte keine Videodaten.");
                    return;
                }
                if (tile.Player == null || !tile.Player.HasPicture) { Notice("Für eine Aufnahme muss ein Livebild vorhanden sein."); return; }
                if (tile.Camera.Kind == "USB")
                {
                    // The tile's own player is stopped and fully disposed before the USB session
                    // starts.
                    tile.Blocked = true; tile.Stop(); await tile.DisposeTask;
                    RecordingSession session = null;
                    // If the start or the preview fails, the session is removed and disposed and
                    // the tile restarted. The rethrow lets the outer catch show the error message.
                    try { session = RecordingSession.StartUsb(tile.Camera, MediaFolder); tile.Recording = session; await session.WaitForPreview(); tile.Blocked = false; tile.Start(); }
                    catch { tile.Recording = null; if (session != null) session.Dispose(); tile.Blocked = false; tile.Start(); throw; }
                }
                else { tile.Recording = RecordingSession.StartNetwork(tile.Camera, tile.Player, MediaFolder); }
                tile.RecordingStyle(); Notice("Aufnahme gestartet · " + tile.Recording.Mode);
            }
            catch (Exception exc) { Notice(exc.Message); }
            finally { recordingChange = false; tile.SetMediaBusy(false); }
        }

        internal async Task OpenPtzAsync(Tile tile)
        {
            if (tile.Camera == null) return;
            Notice("PTZ-Fähigkeiten werden geprüft …");
            try
            {
                // DetectPtz runs off the UI thread. A null result means no supported PTZ, and an
                // exception leads to the unreachable-service notice.
                PtzConnection connection = await Task.Run(() => Onvif.DetectPtz(tile.Camera));
                if (connection == null) { Notice("Für diese Kamera ist keine unterstützte ONVIF-PTZ-Steuerung verfügbar."); UiMessage.Show(this, "Diese Kamera bietet aktuell keine unterstützte ONVIF-PTZ-Steuerung. Die Bilddrehung ist weiterhin über Rechtsklick → Bild drehen verfügbar.", "PTZ nicht verfügbar"); return; }
                using (PtzDialog dlg = new PtzDialog(tile.Camera, connection, Save)) dlg.ShowDialog(this);
            }
            catch { Notice("PTZ-Dienst nicht erreichbar. Kamerazugang oder ONVIF-Unterstützung prüfen."); }
        }

        private async void RefreshLicenseState()
        {
            // Tiles are watermarked when there is no license or it isn't active. Each tile's
            // failure is swallowed so the other tiles still update.
            UpdateLicenseBadge(); ApplyDemoPresentation(); CacheOneLiveFrame(); foreach(Tile t in tiles) if(t.Player!=null && t.Player.HasPicture) try{t.Player.SetWatermark(pkLicense==null || !pkLicense.Active);}catch{}
            // pkChecking prevents overlapping checks, and a check runs only for an existing
            // activation that is Due.
            if(pkLicense!=null && !pkChecking && pkLicense.HasActivation && pkLicense.Due){ pkChecking=true; try{ await pkLicense.Check(false); } finally { pkChecking=false; } }
        }

        private async void InitializeLicenseAsync()
        {
            LicenseClient license = await pkLocalLicense;
            pkLicense = license;
            // The form may have closed while the license loaded, so nothing more is started.
            if (closing || IsDisposed)
            {
                return;
            }
            // The timer starts even offline, but online checks and updates below are skipped.
            pkTimer.Start();
            if (!onlineServices)
            {
                return;
            }
            if (pkLicense.HasActivation)
            {
                await pkLicense.Check(true);
            }
            ApplyDemoPresentation();
            if (Config.AutomaticUpdates)
            {
                await CheckPkUpdate(false);
            }
        }

        private async Task CheckPkUpdate(bool manual)
        {
            // A concurrent call returns at once instead of running a second check.
            if (this.updateChecking)
            {
                return;
            }

            this.updateChecking = true;

            try
            {
                if (await PkUpdates.Check(Store.Folder, this.NoticeThreadsafe))
                {
                    // Installing closes the window, so with any tile recording the install is
                    // deferred.
                    if (this.tiles.Any(t => t.Recording != null))
                    {
                        this.Notice(
                            "Update geladen. Es wird nach Ende der Aufnahmen beim nächsten Start installiert."
                        );
                    }
                    else
                    {
                        PkUpdates.Install();
                        this.Close();
                    }
                }
                else if (manual)
                {
                    // A manual check with nothing to install reports PkUpdates.Message, while
                    // automatic checks stay silent.
                    this.Notice(PkUpdates.Message);
                }
            }
            finally
            {
                this.updateChecking = false;
            }
        }
    }
}
