/*
 * Licence buttons send each action through one shared runner, which disables the action panel
 * while it works, switches to the demo presentation when the action returns false, and shows a
 * connection message when it throws. Menu and timer handlers start the update check and the
 * quality-profile checks. Tile quality is applied one tile at a time, and only the zoomed tile
 * gets high quality.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor {
    public partial class MainForm : Form {
        private sealed partial class LicenseActions
        {
            internal sealed partial class Restart
            {
                public async Task<bool> Activate()
                {
                    // The sealed key is written to the key file only after activation succeeds, so
                    // a false result leaves the file untouched and Run falls back to demo.
                    if (!await form.app.pkLicense.Activate(entered)) return false;
                    System.IO.File.WriteAllText(form.keyFile, Vault.Seal(entered));
                    return true;
                }
            }

            /// <summary>
            /// A false result triggers the demo fallback, while an exception only shows the
            /// message; in both cases the panel is re-enabled and refreshed.
            /// </summary>
            private async Task Run(Func<Task<bool>> action)
            {
                actions.Enabled = false;
                try
                {
                    if (!await action())
                    {
                        app.ApplyDemoPresentation();
                    }
                }
                catch
                {
                    UiMessage.Show(scope.dialog, "Die Lizenzanfrage konnte nicht abgeschlossen werden. Bitte die Internetverbindung prüfen.", "Lizenz & Updates");
                }
                finally
                {
                    actions.Enabled = true;
                    refresh();
                }
            }

            private async void KeyActivate()
            {
                string entered = key.Text.Trim();
                // Blank or whitespace-only input returns before Run, so the panel is never
                // disabled.
                if (entered.Length == 0) return;
                await Run(new Restart { form = this, scope = scope, entered = entered }.Activate);
            }

            private async void KeyTest() => await Run(Test);

            private async void KeyRemove()
            {
                // Any answer other than Yes cancels before Run starts.
                if (UiMessage.Show(scope.dialog, "Dieses Gerät von der Lizenz abmelden? Danach gilt die Vorschau mit maximal sechs Kameras. Der Schlüssel bleibt lokal geschützt gespeichert.", "Gerät abmelden", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                await Run(Deactivate);
            }
        }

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
