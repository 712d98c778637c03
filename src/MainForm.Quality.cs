/*
 * Menu and timer handlers start the update check and the
 * quality-profile checks. Tile quality is applied one tile at a time, and only the zoomed tile
 * gets high quality.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor {
    public partial class MainForm : Form {

        private async void UpdateMenuOpening(object s, EventArgs e) {
            await CheckPkUpdate(true);
        }

        private async void ScheduledQualityCheck(object sender, EventArgs e)
        {
            if (!onlineServices || !Config.AdaptiveQuality) return;
            await RefreshQualityProfiles(false);
        }

        private async void QualitySizeTimer(object sender, EventArgs e) {
            qualitySizeTimer.Stop();
            // Because && binds tighter than ||, closing always skips, but a minimized window skips
            // only when no floating view is visible.
            if (closing || WindowState == FormWindowState.Minimized && !HasVisibleFloatingViews) return;
            await ApplyQualityToTiles();
        }

        private async Task ApplyQualityToTiles()
        {
            // The loop awaits between tiles, so it works on a snapshot of the list.
            var current = tiles.ToArray();
            foreach (Tile t in current) {
                if (closing || IsDisposed) break;
                if (!t.IsDisposed && !t.MediaBusy && (WindowState != FormWindowState.Minimized || IsFloatingVisible(t)))
                    t.SetHighQuality(zoomed == t);
                // The 200 ms pause runs even for skipped tiles, so ten tiles take about two
                // seconds.
                await Task.Delay(200);
            }
        }

        private void AdaptiveChanged(object sender, EventArgs e) {
            var enabled = (PkCheckBox)sender;
            // The setting is saved first, profiles are refreshed only when the box is checked, and
            // quality is reapplied in both cases.
            enabled.CheckedChanged += async (s, args) => { Config.AdaptiveQuality = enabled.Checked; Save(); if (enabled.Checked) await RefreshQualityProfiles(false); await ApplyQualityToTiles(); };
        }

        private async void ForceQualityCheck(object sender, EventArgs e) {
            await RefreshQualityProfiles(true);
        }
    }
}
