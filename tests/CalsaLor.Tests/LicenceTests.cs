/*
 * Exercises licence handling where no confirmed online answer arrives. Activation and online
 * checks fall back to the local state, the key file is still written in sealed form, and demo
 * limits shape the camera wall. Two tests call LicenseClient directly. Verify is given envelopes
 * signed with a key generated in the test. A cached lease, sealed with the class's private entropy
 * read by reflection, is loaded from a temporary profile folder. The expected texts are the German
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// The notice expected after any activation or check that gets no confirmed online answer.
        /// </summary>
        const string NoAnswer = "Keine bestätigte Online-Antwort. Internetverbindung und PC-Uhr prüfen, anschließend erneut versuchen.";

        /// <summary>Opens the modal licence dialog with open() and runs script in it, then closes it.</summary>
        static void InDialog(Action open, Action<Form> script) { Ui.InDialog(open, script, f => f.Text.EndsWith("Lizenz & Updates")); }

        /// <summary>
        /// Both helpers match controls by exact text, so a change of wording in the dialog breaks
        /// these tests.
        /// </summary>
        static Button Button(Control root, string text) { return Ui.Find<Button>(root, b => b.Text == text); }
        static bool Shows(Control root, string text) { return Ui.Find<Label>(root, l => l.Text == text) != null; }

        [Fact]
        public void ActivationFromTheBadgeIsRefusedKeepsTheDemoAndSealsTheKeyFile()
        {
            Ui.Run(() =>
            {
                // The form is built directly from the stored settings so the badge can be read
                // before Show. At that point it must still say the licence is being checked, and
                // only later turn into the demo badge.
                var form = new MainForm(Store.Load());
                var badge = Ui.Get<Button>(form, "licenseBadge");
                Assert.Equal("Lizenz wird geprüft …", badge.Text);
                form.Show();
                Ui.Until(() => badge.Text == "Nicht aktiviert · 6 Kameras", what: "the demo badge");
                var license = Ui.Get<LicenseClient>(form, "pkLicense");
                // The dialog must show the client's message as it was before the dialog opened.
                string local = license.Message;
                InDialog(badge.PerformClick, dialog =>
                {
                    Assert.True(Shows(dialog, local));
                    var key = Ui.Find<TextBox>(dialog, t => true);
                    var activate = Button(dialog, "Aktivieren");
                    Assert.False(activate.Enabled);
                    // A key with surrounding spaces still enables "Aktivieren". The attempt then
                    // empties the box, and the test uses that as the sign it has finished.
                    key.Text = " CW-0000-TEST ";
                    Assert.True(activate.Enabled);
                    activate.PerformClick();
                    Ui.Until(() => key.Text == "", what: "the activation answer");
                    Assert.Equal(NoAnswer, Ui.Get<string>(form, "notice"));
                    Assert.True(Shows(dialog, NoAnswer));
                    // The emptied box leaves "Aktivieren" disabled.
                    Assert.False(activate.Enabled);
                });
                // After the refusal there is no activation, the key is empty and demo mode stays
                // on. After pumping 600 ms the badge still shows the demo text, so nothing later
                // switched it.
                Assert.False(license.HasActivation);
                Assert.Equal("", license.Key);
                Assert.True(Ui.Get<bool>(form, "DemoMode"));
                Ui.Pump(600);
                Assert.Equal("Nicht aktiviert · 6 Kameras", badge.Text);
                // The key file holds a non-empty sealed value that Vault.Open turns into an empty
                // string, matching the emptied key rather than the typed one.
                string sealedKey = File.ReadAllText(Path.Combine(Store.Folder, "activation-key.dpapi"));
                Assert.NotEmpty(sealedKey);
                Assert.Equal("", Vault.Open(sealedKey));
            });
        }

        [Fact]
        public void SettingsLicenceButtonShowsTheKeyCopiesItChecksLocallyStoresAutomaticUpdatesAndChecksForUpdates()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start();
                var license = Ui.Get<LicenseClient>(form, "pkLicense");
                string local = license.Message;
                // The sealed key is written before the dialog opens. The dialog must show
                // "CW-1234-5678" masked; one click on "Schlüssel anzeigen" unmasks it and a second
                // masks it again.
                File.WriteAllText(Path.Combine(Store.Folder, "activation-key.dpapi"), Vault.Seal("CW-1234-5678"));
                // The dialog is reached in order: the gear opens settings, the nav button selects
                // the licence page, then the licence button opens the dialog.
                Ui.Find<SettingsGearButton>(form, g => true).PerformClick();
                Ui.Find<SettingsNavButton>(Ui.Get<Form>(form, "settingsWindow"), n => n.Text == "Lizenz und Updates").PerformClick();
                InDialog(Ui.Get<Button>(form, "licenseButton").PerformClick, dialog =>
                {
                    Assert.True(Shows(dialog, local));
                    var key = Ui.Find<TextBox>(dialog, t => true);
                    Assert.Equal("CW-1234-5678", key.Text);
                    Assert.True(key.UseSystemPasswordChar);
                    Button(dialog, "Schlüssel anzeigen").PerformClick();
                    Assert.False(key.UseSystemPasswordChar);
                    Button(dialog, "Schlüssel anzeigen").PerformClick();
                    Assert.True(key.UseSystemPasswordChar);

                    Button(dialog, "Schlüssel kopieren").PerformClick();
                    Assert.Equal("Lizenzschlüssel wurde kopiert.", Ui.Get<string>(form, "notice"));
                    // The key is masked again at this point, yet copying puts the plain key on the
                    // clipboard.
                    Assert.Equal("CW-1234-5678", Clipboard.GetText());

                    // Without an activation the online check only reports the local state.
                    Button(dialog, "Online prüfen").PerformClick();
                    Ui.Until(() => key.Text == "", what: "the online check");
                    Assert.Equal(local, Ui.Get<string>(form, "notice"));
                    Assert.True(Shows(dialog, local));

                    // Unchecking saves at once: the stored setting is already false with no
                    // separate save step.
                    Ui.Find<CheckBox>(dialog, c => c.Text == "Softwareupdates automatisch prüfen und installieren").Checked = false;
                    Assert.False(Store.Load().AutomaticUpdates);

                    Button(dialog, "Jetzt nach Updates suchen").PerformClick();
                    // The test waits on Busy rather than a fixed time; the update check must then
                    // end with the "not possible" notice.
                    Ui.Until(() => !license.Busy, what: "the update check");
                    Assert.Equal("Updateprüfung derzeit nicht möglich. Die Kameraansicht läuft weiter.", Ui.Get<string>(form, "notice"));
                });
            });
        }

        [Fact]
        public void DemoWallFromStoredSixByThreeIsThreeByTwoBindsNoSavedSlotAndMarksCameraTiles()
        {
            Ui.Run(() =>
            {
                // There are seven cameras, and six of them are saved into the slots of a 6×3 wall.
                // In demo mode the grid must come up as 3×2 with six tiles, none bound to a saved
                // slot. The seventh camera is then dropped on tile 4.
                var cameras = Enumerable.Range(1, 7).Select(i => new Camera { Name = "K" + i, Url = "http://127.0.0.1:1/" + i + ".ts" }).ToArray();
                var saved = Ui.Saved(cameras); saved.Columns = 6; saved.Rows = 3;
                saved.Slots.AddRange(cameras.Take(6).Select(c => c.Id));
                var form = Ui.Start(saved);
                var tiles = Ui.Get<List<Tile>>(form, "tiles");
                var grid = Ui.Get<TableLayoutPanel>(form, "grid");
                Assert.Equal(new[] { 6, 3, 2 }, new[] { tiles.Count, grid.ColumnCount, grid.RowCount });
                Assert.All(tiles, t => Assert.Null(t.Camera));
                // A camera dropped on a tile gets the blinking demo hint, and its outage frame the logo.
                form.Drop(4, "camera:" + cameras[6].Id);
                var tile = tiles[4];
                Func<Tile, Label> hint = t => Ui.Get<Label>(t, "DemoHint");
                // The hint must first show the demo text and then blink to a single space. Tile 0,
                // which has no camera, keeps its hint hidden.
                Ui.Until(() => hint(tile) != null && hint(tile).Visible && hint(tile).Text == "DEMO · maximal 6 Kameras", what: "the demo hint");
                Ui.Until(() => hint(tile).Text == " ", what: "the hint blinking");
                Assert.False(hint(tiles[0]).Visible);
                Ui.Until(() => tile.ShowingOutage, 30, "the outage frame");
                Assert.True(Ui.Get<OutageFrame>(tile, "outage").Watermark);
            });
        }

        [Fact]
        public void StartRunsNoUpdateCheckWhenAutomaticUpdatesAreOff()
        {
            Ui.Run(() =>
            {
                // PkUpdates.Message is cleared first, so an update check during start would leave
                // it non-empty. After 1500 ms of pumping it must still be empty.
                PkUpdates.Message = "";
                var form = Ui.Start(new Settings { AutomaticUpdates = false });
                Ui.Until(() => Ui.Get<LicenseClient>(form, "pkLicense") != null, what: "the local licence");
                Ui.Pump(1500);
                Assert.Equal("", PkUpdates.Message);
            });
        }

        /// <summary>The test's own key; a small one, as its key generation under Mono is slow.</summary>
        static readonly RSACryptoServiceProvider TestKey = new RSACryptoServiceProvider(1024);

        /// <summary>
        /// A signed envelope as the licence server sends it, signed by the test's key; widened
        /// keeps the signature's value and gives it the 384 bytes a signature of the product's key has.
        /// </summary>
        static Dictionary<string, object> Envelope(object lease, string keyId = "selderia-license-2026-01", bool widened = true)
        {
            // The payload is the lease's JSON as UTF-8. The signature is PKCS#1 v1.5 over its
            // SHA-256. Widening prepends zeros without changing the big-endian value: a 1024-bit
            // key signs 128 bytes, so 256 zero bytes bring it to 384.
            byte[] payload = Encoding.UTF8.GetBytes(Json.Write(lease));
            byte[] signature = TestKey.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            if (widened) signature = new byte[384 - signature.Length].Concat(signature).ToArray();
            return new Dictionary<string, object> { ["algorithm"] = "RSA-SHA256", ["key_id"] = keyId,
                ["payload_base64"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(signature) };
        }

        /// <summary>An active lease for the device, complete in every field Verify reads.</summary>
        static Dictionary<string, object> Lease(string device)
        {
            // Times are Unix seconds: the next check is due in an hour, the offline grace lasts a
            // day and there is no expiry. The token is 64 characters.
            long now = LicenseClient.UnixNow();
            return new Dictionary<string, object> { ["schema_version"] = 1, ["product_slug"] = "camera-wall", ["device_id"] = device, ["status"] = "active",
                ["server_time"] = now, ["next_check_at"] = now + 3600, ["offline_grace_until"] = now + 86400, ["expires_at"] = null,
                ["activation_token"] = new string('a', 64), ["features"] = new Dictionary<string, object> { ["simulation"] = true } };
        }

        [Fact]
        public void VerifyRefusesAnotherKeyIdASignatureOfAnotherSizeAndAnotherSigner()
        {
            var lease = Lease("device");
            // Each envelope breaks exactly one thing. The key id "test-key" is unknown. The
            // unwidened 128-byte signature, with the default key id, hits the size message. The
            // widened one passes both checks but fails as signed by the wrong key.
            string refusal(Dictionary<string, object> envelope) => Assert.Throws<InvalidDataException>(() => LicenseClient.Verify(envelope, "device")).Message;
            Assert.Equal("Unbekannte Lizenzsignatur.", refusal(Envelope(lease, keyId: "test-key")));
            Assert.Equal("Lizenzantwort zu groß.", refusal(Envelope(lease, widened: false)));
            Assert.Equal("Lizenzsignatur ungültig.", refusal(Envelope(lease)));
        }

        [Fact]
        public void CachedLeaseThatDoesNotVerifyIsDroppedOnLoadAndNowIgnoresAClockTurnedBack()
        {
            // A uniquely named temporary profile keeps the cached lease apart from the store, and
            // the finally block deletes it.
            string profile = Path.Combine(Path.GetTempPath(), "calsalor-licence-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(profile);
                long now = LicenseClient.UnixNow();
                // The private Entropy is read by reflection so the file is sealed the same way the
                // client unseals it.
                var entropy = (byte[])typeof(LicenseClient).GetField("Entropy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // A lease for this device signed by a foreign key, last seen a day ahead of the clock.
                string saved = Json.Write(new { envelope = Envelope(Lease(LicenseClient.GetDeviceId(profile))), offset = 0, last_seen = now + 86400 });
                File.WriteAllBytes(Path.Combine(profile, "license.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(saved), entropy, DataProtectionScope.CurrentUser));
                var client = new LicenseClient(profile);
                // Loading drops the lease completely: no activation, not active, not due, and the
                // message asks for a new activation.
                Assert.False(client.HasActivation || client.Active || client.Due);
                Assert.Equal("Die gespeicherte Lizenz konnte nicht geprüft werden. Bitte erneut aktivieren.", client.Message);
                // With the last trusted time an hour ahead of the PC clock, Now keeps to that time.
                typeof(LicenseClient).GetField("anchor", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, now + 3600);
                Assert.InRange(client.Now, now + 3600, now + 3660);
            }
            finally { Directory.Delete(profile, true); }
        }
    }
}
