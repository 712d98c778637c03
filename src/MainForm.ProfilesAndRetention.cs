/*
 * Refreshes each network camera's overview and full-resolution stream profiles, takes photos at
 * full resolution from tiles that show the lighter overview stream, and runs storage retention
 * from a timer-style entry point or from the settings editor. Profile probing and retention both
 * do their slow work in Task.Run on snapshots taken on the UI thread, then apply the results back
 * on the UI thread. Two busy flags, qualityBusy and retentionBusy, keep a second run from starting
 * while one is in progress. The retention editor always runs a dry-run preview through
 * RunRetention before it saves an enabled policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor
{
    public partial class MainForm : Form
    {
        private async Task RefreshQualityProfiles(bool force)
        {
            // The re-entrancy guard is checked before the flag is set, so an overlapping call
            // returns at once instead of queueing.
            if (qualityBusy)
            {
                return;
            }
            if (!force)
            {
                // A non-forced run is skipped only when every eligible network camera already has
                // variants, a check has been recorded before, and less than a day has passed. For
                // example, a check 20 hours ago with all variants present returns here, while a
                // check 25 hours ago continues.
                if (!Config.Cameras.Any(c => c.Kind != "USB" && c.Kind != "V380" && c.DeviceService != "" && c.StreamVariants.Count == 0) && Config.QualityProfilesCheckedUtcTicks > 0)
                {
                    if (DateTime.UtcNow.Ticks - Config.QualityProfilesCheckedUtcTicks < TimeSpan.FromDays(1.0).Ticks)
                    {
                        return;
                    }
                }
            }
            qualityBusy = true;
            Notice("Kameraprofile für Übersicht und Vollbild werden geprüft …");
            try
            {
                try
                {
                    QualityScan scan = new QualityScan();
                    // Only cameras whose crop grid multiplies to 1 (a 1×1 grid) and that have a
                    // device service and a URL are probed. The probe gets new Camera objects
                    // holding just four fields, so the background task never touches the live
                    // config objects.
                    scan.candidates = Config.Cameras
                        .Where(c => c.Kind != "USB" && c.Kind != "V380" && c.CropColumns * c.CropRows == 1 && !string.IsNullOrWhiteSpace(c.DeviceService) && !string.IsNullOrEmpty(c.Url))
                        .Select(c => new Camera
                        {
                            Id = c.Id,
                            Secret = c.Secret,
                            SourceId = c.SourceId,
                            DeviceService = c.DeviceService
                        })
                        .ToArray();
                    List<QualityProfiles.Pair> pairs = await Task.Run(() => scan.Probe());
                    // The form may have started closing during the probe, so nothing is written
                    // back after that.
                    if (closing || IsDisposed)
                    {
                        return;
                    }
                    foreach (QualityProfiles.Pair item in pairs)
                    {
                        PairScope pairScope = new PairScope();
                        pairScope.scan = scan;
                        pairScope.pair = item;
                        // Results are matched to live cameras by the pair scope's matcher. A pair
                        // with no matching camera is dropped.
                        Camera camera = Config.Cameras.FirstOrDefault(pairScope.MatchesCamera);
                        if (camera == null)
                        {
                            continue;
                        }
                        // The overview flags are reset when the stored overview URL, width or
                        // height differs from the probe result, or on a forced run, so a changed
                        // stream gets another chance on the GPU.
                        bool changed = camera.OverviewUrl != Vault.Open(pairScope.pair.OverviewSecret) || camera.OverviewWidth != pairScope.pair.OverviewWidth || camera.OverviewHeight != pairScope.pair.OverviewHeight;
                        if (force || changed)
                        {
                            camera.OverviewGpuRejected = camera.OverviewUnavailable = false;
                        }
                        foreach (StreamVariant variant in pairScope.pair.Variants)
                        {
                            VariantScope variantScope = new VariantScope();
                            variantScope.pairScope = pairScope;
                            variantScope.scan = scan;
                            variantScope.variant = variant;
                            StreamVariant stored = camera.StreamVariants.FirstOrDefault(variantScope.MatchesVariant);
                            // On a normal run, a new variant keeps the GpuRejected and Unavailable
                            // flags of the stored variant it matches. A forced run clears them
                            // all.
                            variantScope.variant.GpuRejected = !force && stored != null && stored.GpuRejected;
                            variantScope.variant.Unavailable = !force && stored != null && stored.Unavailable;
                        }
                        // The probed variant list replaces the old one wholesale, after the flags
                        // have been carried over above.
                        camera.StreamVariants = pairScope.pair.Variants;
                        camera.Secret = pairScope.pair.FullSecret;
                        camera.OverviewSecret = pairScope.pair.OverviewSecret;
                        camera.FullWidth = pairScope.pair.FullWidth;
                        camera.FullHeight = pairScope.pair.FullHeight;
                        camera.OverviewWidth = pairScope.pair.OverviewWidth;
                        camera.OverviewHeight = pairScope.pair.OverviewHeight;
                    }
                    // The timestamp is set only after every pair has been applied. If the loop
                    // throws, the daily check is not counted and the next call probes again.
                    Config.QualityProfilesCheckedUtcTicks = DateTime.UtcNow.Ticks;
                    Save();
                    await ApplyQualityToTiles();
                    // The count includes only pairs whose overview secret is non-empty.
                    Notice(I18n.T("Kameras mit sparsamem Übersichtsstream") + ": " + pairs.Count(p => p.OverviewSecret != "") + ". " + I18n.T("Vollbild und Aufnahmen verwenden hohe Auflösung."));
                }
                catch
                {
                    if (!IsDisposed)
                    {
                        Notice("Profilprüfung nicht vollständig möglich. Vorhandene Streams bleiben verfügbar.");
                    }
                }
            }
            finally
            {
                // Reset in finally so a failed or abandoned probe never leaves profile checks
                // blocked.
                qualityBusy = false;
            }
        }

        internal async Task<string> CapturePhoto(Tile tile)
        {
            // A null result means no photo, whether the tile was unusable, already busy, or the
            // capture failed.
            if (tile.Camera == null || tile.Player == null || tile.MediaBusy)
            {
                return null;
            }
            tile.SetMediaBusy(true);
            // The tile's original stream mode is saved so the finally block knows whether to
            // switch back.
            bool usedOverview = tile.UsingOverview;
            Player player = tile.Player;
            Camera camera = tile.Camera;
            try
            {
                try
                {
                    if (usedOverview)
                    {
                        tile.SetHighQuality(true);
                        DateTime deadline = DateTime.UtcNow.AddSeconds(15.0);
                        // Polls about every 100 ms for up to 15 s, or about 150 rounds. It stops
                        // early if the tile is disposed, its camera or player is swapped, or a
                        // suitable frame is ready.
                        while (DateTime.UtcNow < deadline && !tile.IsDisposed && object.ReferenceEquals(camera, tile.Camera) && object.ReferenceEquals(player, tile.Player) && !PhotoFrameReady(tile, player, camera))
                        {
                            player.Poll();
                            await Task.Delay(100);
                        }
                        // Re-tests every exit condition, because the loop may have ended on the
                        // deadline or on a swap rather than on a ready frame.
                        if (tile.IsDisposed || !object.ReferenceEquals(camera, tile.Camera) || !object.ReferenceEquals(player, tile.Player) || !PhotoFrameReady(tile, player, camera))
                        {
                            if (!IsDisposed)
                            {
                                Notice("Hohe Auflösung nicht erreichbar. Foto wurde nicht gespeichert.");
                            }
                            return null;
                        }
                    }
                    // This also covers tiles that were already at high quality, since the tile may
                    // have changed during the await-free path too.
                    if (tile.IsDisposed || !object.ReferenceEquals(camera, tile.Camera) || !object.ReferenceEquals(player, tile.Player))
                    {
                        return null;
                    }
                    // The full-resolution size is passed only when the tile was switched from its
                    // overview stream. Otherwise both dimensions are 0.
                    return TakePhoto(tile, usedOverview ? camera.FullWidth : 0, usedOverview ? camera.FullHeight : 0);
                }
                catch
                {
                    if (!IsDisposed)
                    {
                        Notice("Foto konnte nicht gespeichert werden. Livebild und Speicherort prüfen.");
                    }
                    return null;
                }
            }
            finally
            {
                if (!tile.IsDisposed)
                {
                    try
                    {
                        // The overview stream is restored only if the tile started on it, is not
                        // the tile held in zoomed, and still shows the same camera and player.
                        if (usedOverview && !object.ReferenceEquals(zoomed, tile) && object.ReferenceEquals(camera, tile.Camera) && object.ReferenceEquals(player, tile.Player))
                        {
                            tile.SetHighQuality(false);
                        }
                    }
                    catch
                    {
                        if (!IsDisposed)
                        {
                            Notice("Übersichtsstream konnte nicht wiederhergestellt werden.");
                        }
                    }
                    finally
                    {
                        // The nested finally clears the busy mark even if restoring the overview
                        // throws.
                        tile.SetMediaBusy(false);
                    }
                }
            }
        }

        private async void RunAutomaticRetention()
        {
            if (!Config.Retention.Enabled)
            {
                return;
            }
            // Runs as a real, non-manual deletion, so it shows a notice only when files were
            // counted or an error came back.
            await RunRetention(Config.Retention.Copy(), false, false);
        }

        private async Task<RetentionReport> RunRetention(RetentionPolicy policy, bool dryRun = false, bool manual = false)
        {
            // Returns null when a run is already in progress. Callers treat that the same as a
            // failure and show no result.
            if (retentionBusy)
            {
                return null;
            }
            retentionBusy = true;
            try
            {
                try
                {
                    // Roots, the camera array and the active recording paths are collected on the
                    // UI thread before the background run.
                    string[] roots = MediaLibrary.Roots(MediaFolder, Config.Cameras);
                    Camera[] cameras = Config.Cameras.ToArray();
                    // Paths of recordings in progress are compared case-insensitively and handed
                    // to StorageRetention.Run as the active set.
                    HashSet<string> active = new HashSet<string>(tiles.Where(t => t.Recording != null).Select(t => t.Recording.FilePath), StringComparer.OrdinalIgnoreCase);
                    RetentionReport report = await Task.Run(() => StorageRetention.Run(roots, cameras, policy, active, dryRun, DateTime.UtcNow));
                    // Manual runs always report. Automatic runs report only if files were counted
                    // or an error occurred.
                    if (!closing && !IsDisposed && (manual || report.Files > 0 || report.Error != ""))
                    {
                        Notice((report.Error != "") ? report.Error : (dryRun ? "Bereinigungsvorschau: " + report : "Bereinigt: " + report));
                    }
                    return report;
                }
                catch
                {
                    if (!IsDisposed)
                    {
                        // Failures only show a notice and return null, so callers never see the
                        // exception.
                        Notice("Speicherbereinigung nicht vollständig möglich. Geschützte Dateien bleiben erhalten.");
                    }
                    return null;
                }
            }
            finally
            {
                retentionBusy = false;
            }
        }

        /// <summary>
        /// The probe's input: copies of the cameras to read, taken on the UI thread.
        /// </summary>
        private sealed class QualityScan
        {
            public Camera[] candidates;
            public List<QualityProfiles.Pair> Probe() { return QualityProfiles.Read(candidates); }
        }

        /// <summary>
        /// One probed pair; it belongs to the live camera with the same Id.
        /// </summary>
        private sealed class PairScope
        {
            public QualityScan scan;
            public QualityProfiles.Pair pair;
            public bool MatchesCamera(Camera camera) { return camera.Id == pair.Id; }
        }

        /// <summary>
        /// One probed variant; a stored variant matches it by stream address, because every seal
        /// gives a new Secret for the same address.
        /// </summary>
        private sealed class VariantScope
        {
            public PairScope pairScope;
            public QualityScan scan;
            public StreamVariant variant;
            public bool MatchesVariant(StreamVariant stored) { return stored.Url == variant.Url; }
        }

        private sealed class RetentionEditor
        {
            /// <summary>
            /// Controls whose values ProposedPolicy reads into a new RetentionPolicy.
            /// </summary>
            public PkCheckBox automatic;
            public PkCheckBox photos;
            public PkNumeric days;
            public PkNumeric gb;
            /// <summary>
            /// Source of the policy that ApplyClicked and PreviewClicked act on.
            /// </summary>
            public Func<RetentionPolicy> proposed;
            public MainForm owner;

            public RetentionPolicy ProposedPolicy()
            {
                // Days is truncated to int, while MaxGB keeps the control's decimal value.
                return new RetentionPolicy { Enabled = automatic.Checked, IncludePhotos = photos.Checked, Days = (int)days.Value, MaxGB = gb.Value };
            }

            public async void ApplyClicked(object s, EventArgs e)
            {
                RetentionPolicy policy = proposed();
                // An enabled policy with both limits at 0 is refused, so automatic cleanup is
                // never saved without a limit.
                if (policy.Enabled && policy.Days == 0 && policy.MaxGB == 0m)
                {
                    owner.Notice("Bitte eine Alters- oder Speichergrenze einstellen.");
                    return;
                }
                if (policy.Enabled)
                {
                    RetentionPolicy preview = policy.Copy();
                    preview.Enabled = true;
                    // A dry run with manual set shows its preview notice. A null report, meaning
                    // busy or failed, or an error stops the apply without saving.
                    RetentionReport report = await owner.RunRetention(preview, true, true);
                    if (report == null || report.Error != "")
                    {
                        return;
                    }
                    // The policy is saved only on an explicit Yes, after the user has seen the
                    // affected count.
                    if (UiMessage.Show(owner.settingsWindow, "Automatische Bereinigung aktivieren?\n\nAktuell betroffen: " + report + "\nApp-Dateien können dauerhaft gelöscht werden. Laufende Aufnahmen und veränderte Dateien bleiben geschützt.", "Speicherbegrenzung", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    {
                        return;
                    }
                }
                // A disabled policy skips the preview and confirmation and is saved at once.
                owner.Config.Retention = policy;
                owner.Save();
                owner.Notice(policy.Enabled ? "Speicherregeln aktiviert." : "Automatische Bereinigung ausgeschaltet.");
            }

            public async void PreviewClicked(object s, EventArgs e)
            {
                RetentionPolicy policy = proposed();
                // The preview is always evaluated as enabled, whatever the automatic checkbox
                // says.
                policy.Enabled = true;
                RetentionReport report = await owner.RunRetention(policy, true, true);
                // A null report has already shown a notice on failure, or came from a busy run, so
                // no dialog follows.
                if (report != null)
                {
                    UiMessage.Show(owner.settingsWindow, (report.Error != "") ? report.Error : ("Würde bereinigen: " + report + "\nKeine Dateien wurden gelöscht."), "Speicherbegrenzung");
                }
            }
        }
    }
}
