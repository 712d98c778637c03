// ONVIF cameras (issue 5): add, search, best profiles, stream profiles, PTZ, first-frame request,
// each against stubs/onvif_camera.py and stubs/camera_stream.py inside the private namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    /// <summary>
    /// Each test starts its own ONVIF process through Start, then either drives the dialogs with
    /// Ui.InDialog and Ui.Answer or calls Onvif and QualityProfiles directly, and checks the form's
    /// Config, what Store.Load reads back and the process log.
    /// </summary>
    public class OnvifTests
    {
        /// <summary>
        /// The default login for every device started here; Device.Login embeds it into stream
        /// addresses.
        /// </summary>
        const string User = "admin", Password = "geheim";

        /// <summary>An ONVIF stand-in on host whose profiles point at a stream stand-in on the same host.</summary>
        sealed class Device
        {
            /// <summary>
            /// Service holds the device_service address; Stream is the stream base address that the
            /// device's profiles point at.
            /// </summary>
            public string Service, Stream;
            /// <summary>
            /// Filled with each output line of the device process; lines arrive on the output
            /// reader's thread, so every access locks the list.
            /// </summary>
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// Tests check that the device really received a request by matching a piece of its
            /// logged line.
            /// </summary>
            public bool Saw(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }
            /// <summary>A stream address of this device as Onvif.Profiles gives it, with the login.</summary>
            public string Login(string path) { return Stream.Replace("//", "//" + User + ":" + Password + "@") + path; }
        }

        /// <summary>streamBase null: a stream stand-in on the same host serves the profiles.</summary>
        static Device Start(string host, string user = User, string password = Password, string extra = "", string streamBase = null)
        {
            var device = new Device();
            // A new free port per device, so devices in separate tests never share an address.
            int port = Ui.FreePort();
            device.Stream = streamBase ?? Ui.Stream(host);
            // User and password are quoted so logins with spaces or symbols reach the script
            // whole; extra is passed on unchanged.
            var p = Ui.StandIn("onvif_camera.py", "--bind " + host + " --port " + port + " --user \"" + user + "\" --password \"" + password + "\" --stream-base " + device.Stream + " " + extra);
            // A null Data marks the end of output and is not logged.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (device.Log) device.Log.Add(e.Data); };
            // Without BeginOutputReadLine the OutputDataReceived handler would never run and Log
            // would stay empty.
            p.BeginOutputReadLine();
            // Waits until the device answers on its port before any test talks to it.
            Ui.Listening(host, port);
            device.Service = "http://" + host + ":" + port + "/onvif/device_service";
            return device;
        }

        /// <summary>
        /// Finds the button by its exact caption.
        /// </summary>
        static void Click(Control root, string text) { Ui.Find<Button>(root, b => b.Text == text).PerformClick(); }

        /// <summary>Opens the settings window on a page and presses one of its buttons.</summary>
        static void Setting(MainForm form, string page, string button)
        {
            // The gear button opens the settings window that the next line reads from the form.
            Ui.Find<SettingsGearButton>(form, b => true).PerformClick();
            var settings = Ui.Get<Form>(form, "settingsWindow");
            // Switches to the page whose button caption matches before the button on that page is
            // pressed.
            Ui.Find<SettingsNavButton>(settings, b => b.Text == page).PerformClick();
            Click(settings, button);
        }

        [Fact]
        public void AddCameraLoadsProfilesTestsThePreviewAndThePickedProfilePlays()
        {
            Ui.Run(() =>
            {
                var device = Start("127.0.0.1");
                var form = Ui.Start(Ui.Saved());
                string preview = null;
                // The settings button opens the camera dialog, and the callback fills it while it
                // is shown.
                Ui.InDialog<CameraDialog>(() => Setting(form, "Kameras verwalten", "Kamera hinzufügen"), d =>
                {
                    Ui.Get<TextBox>(d, "name").Text = "Hof";
                    Ui.Get<TextBox>(d, "service").Text = device.Service;
                    Ui.Get<TextBox>(d, "user").Text = User;
                    Ui.Get<TextBox>(d, "password").Text = Password;
                    // Loading the profiles queries the device, so the list is filled later and
                    // waited on.
                    Click(d, "Profile laden");
                    var profiles = Ui.Get<ComboBox>(d, "profiles");
                    Ui.Until(() => profiles.Items.Count == 2, what: "the profiles");
                    // The profiles are listed by name and size, MainStream first and SubStream
                    // second.
                    Assert.Equal(new[] { "MainStream · 1280×720", "SubStream · 640×360" }, profiles.Items.Cast<FoundCamera>().Select(p => p.Name));
                    // Allowing CPU decoding shows up later as AllowCpu true in the saved camera.
                    Ui.Get<CheckBox>(d, "cpu").Checked = true;
                    Ui.InDialog<CameraPreview>(() => Click(d, "Einstellungen testen"), p =>
                    {
                        var state = Ui.Get<Label>(p, "state");
                        // Waits up to 25 seconds for the preview to leave its checking text, then
                        // keeps the result for the check after the dialogs close.
                        Ui.Until(() => state.Text != "Verbindung wird geprüft …", 25, "the preview");
                        preview = state.Text;
                    });
                    Click(d, "Speichern");
                });
                // The preview decodes on the GPU even though CPU decoding is allowed.
                Assert.StartsWith("Verbindung erfolgreich · 1280 × 720 · GPU · d3d11va", preview);
                var camera = form.Config.Cameras.Single();
                // With no profile picked in the list, the saved address is the 1280×720 stream
                // with the login embedded, and the source id is taken from the device.
                Assert.Equal(("Hof", device.Login("/720p.ts"), "video_source_1", device.Service, true),
                    (camera.Name, camera.Url, camera.SourceId, camera.DeviceService, camera.AllowCpu));
                form.Drop(0, "camera:" + camera.Id);
                var tile = Ui.Get<List<Tile>>(form, "tiles")[0];
                // Dropping the saved camera has to bring up a GPU picture within 30 seconds.
                Ui.Until(() => tile.LastStatus.StartsWith("GPU · d3d11va"), 30, "the picture");
                Assert.Equal("1280", tile.Player.Get("video-params/w"));
            });
        }

        [Fact]
        public void SearchFindsTheCameraOnTheNetworkAndAddsItThroughTheCameraDialog()
        {
            Ui.Run(() =>
            {
                var device = Start("10.99.0.2", extra: "--discovery 10.99.0.2");
                var form = Ui.Start(Ui.Saved());
                string prefilled = null;
                Ui.InDialog<DiscoveryDialog>(() => Setting(form, "Kameras verwalten", "Kameras suchen"), d =>
                {
                    var list = Ui.Find<ListBox>(d, l => true);
                    // The found camera is picked by its device service address.
                    list.SelectedItem = list.Items.Cast<FoundCamera>().First(f => f.Address == device.Service);
                    // The camera dialog opens as this one closes: its answer is set up first.
                    Ui.Answer("Speichern", c =>
                    {
                        // Name and address are read before anything is typed, so they show what
                        // the search filled in.
                        prefilled = Ui.Get<TextBox>(c, "name").Text + " | " + Ui.Get<TextBox>(c, "service").Text;
                        Ui.Get<TextBox>(c, "user").Text = User;
                        Ui.Get<TextBox>(c, "password").Text = Password;
                        Click(c, "Profile laden");
                        var profiles = Ui.Get<ComboBox>(c, "profiles");
                        Ui.Until(() => profiles.Items.Count == 2, what: "the profiles");
                        // Index 1 is SubStream, so the saved camera uses the 360p stream.
                        profiles.SelectedIndex = 1;
                    });
                    Click(d, "Ausgewählte Kamera hinzufügen");
                });
                // The camera is saved only after both dialogs close, so the test waits for it.
                Ui.Until(() => form.Config.Cameras.Count == 1, 30, "the found camera");
                Assert.Equal("ONVIF 10.99.0.2 | " + device.Service, prefilled);
                var camera = form.Config.Cameras[0];
                Assert.Equal(("ONVIF 10.99.0.2", "ONVIF", device.Login("/360p.ts"), device.Service), (camera.Name, camera.Kind, camera.Url, camera.DeviceService));
                // The camera's id read back from disk must match the one in memory.
                Assert.Equal(camera.Id, Store.Load().Cameras.Single().Id);
            });
        }

        [Fact]
        public void BestResolutionSelectsTheHighestProfileWithTheStoredLoginWritesTheReportAndRebuildsTheWall()
        {
            Ui.Run(() =>
            {
                var device = Start("10.99.0.2", extra: "--discovery 10.99.0.2");
                // The camera starts on the 360p stream with the login stored in its address.
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Hof", Kind = "ONVIF", Url = device.Login("/360p.ts"), DeviceService = device.Service }));
                // The first tile is kept so that the rebuild of the wall can be checked at the
                // end.
                var before = Ui.Get<List<Tile>>(form, "tiles")[0];
                string message = null;
                // The answer for the closing message box is set up before the button, and it
                // captures the first label's text.
                Ui.Answer("OK", f => message = Ui.Find<Label>(f, l => true).Text);
                Setting(form, "Kameras verwalten", "Beste Auflösung");
                Ui.Until(() => message != null, 30, "the message");
                Assert.StartsWith("Die höchsten angebotenen ONVIF-Profile wurden ausgewählt.", message);
                var camera = form.Config.Cameras.Single();
                // The stream moves to 720p and the source id is filled in.
                Assert.Equal(("Hof", device.Login("/720p.ts"), "video_source_1"), (camera.Name, camera.Url, camera.SourceId));
                // profile-check.txt holds one line per camera and a closing total.
                Assert.Equal(new[] { "10.99.0.2 | Kanal 1 | MainStream · 1280×720 | main profile selected", "TOTAL CAMERA ENTRIES: 1" },
                    System.IO.File.ReadAllLines(System.IO.Path.Combine(Store.Folder, "profile-check.txt")));
                // The old tile is no longer on the wall, so the wall was rebuilt with new tiles.
                Assert.DoesNotContain(before, Ui.Get<List<Tile>>(form, "tiles"));
            });
        }

        [Fact]
        public void RefreshingCamerasWithoutAStoredLoginKeepsTheDeviceAsNeedingAccess()
        {
            Ui.Run(() =>
            {
                var device = Start("10.99.0.2", extra: "--discovery 10.99.0.2");
                // A stored camera whose address is not absolute is passed over.
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Tor", Kind = "ONVIF", Url = "tor/live" }));
                string message = null;
                Ui.Answer("OK", f => message = Ui.Find<Label>(f, l => true).Text);
                // The refresh runs from the main form's button and ends with a message box.
                Click(form, "↻  Kameras aktualisieren");
                Ui.Until(() => message != null, 30, "the message");
                // The stored camera stays, and the device found on the network is added after it.
                Assert.Equal(2, form.Config.Cameras.Count);
                var camera = form.Config.Cameras[1];
                // With no login available, the added camera gets an empty address and a name that
                // marks it as needing access.
                Assert.Equal(("Kamera 10.99.0.2 · Zugang erforderlich", "", device.Service), (camera.Name, camera.Url, camera.DeviceService));
                Assert.Equal("10.99.0.2 | ONVIF profiles unavailable; added, credentials required",
                    System.IO.File.ReadAllLines(System.IO.Path.Combine(Store.Folder, "profile-check.txt"))[0]);
            });
        }

        [Fact]
        public void StreamProfilesStoreFullAndOverviewAndASmallTilePlaysTheOverviewUnlessPhotoZoomOrAdaptiveOffWantFull()
        {
            Ui.Run(() =>
            {
                var device = Start("127.0.0.1");
                // The camera is stored with only its 720p address; the overview is learned by the
                // refresh below.
                var settings = Ui.Saved(new Camera { Name = "Hof", Kind = "ONVIF", Url = device.Login("/720p.ts"), DeviceService = device.Service, SourceId = "video_source_1" });
                settings.MediaDirectory = System.IO.Path.Combine(Store.Folder, "media");
                var form = Ui.Start(settings);
                var camera = form.Config.Cameras[0];
                form.Drop(0, "camera:" + camera.Id);
                // Refreshing the stream profiles from the settings page stores both sizes and
                // switches the small tile over.
                Setting(form, "GPU und Leistung", "Streamprofile aktualisieren");
                var tile = Ui.Get<List<Tile>>(form, "tiles")[0];
                // A tile on the wall plays the 360p overview address and decodes 640 pixels wide.
                Ui.Until(() => tile.Player != null && tile.Player.SourceAddress == device.Login("/360p.ts") && tile.Player.Get("video-params/w") == "640", 30, "the overview stream");
                Assert.Equal((1280, 720, 640, 360, device.Login("/720p.ts"), device.Login("/360p.ts")),
                    (camera.FullWidth, camera.FullHeight, camera.OverviewWidth, camera.OverviewHeight, camera.Url, camera.OverviewUrl));
                // Both variants are saved to disk with their profile tokens and login-embedded
                // addresses.
                Assert.Equal(new[] { "1280x720 profile_720p " + device.Login("/720p.ts"), "640x360 profile_360p " + device.Login("/360p.ts") },
                    Store.Load().Cameras[0].StreamVariants.Select(v => v.Width + "x" + v.Height + " " + v.ProfileToken + " " + v.Url));
                Assert.True(tile.UsingOverview);
                Ui.Find<Button>(tile, b => b.AccessibleName == "Foto").PerformClick();
                var folder = form.Config.MediaDirectory;
                // Waits for exactly one PNG anywhere under the media folder and for the tile's
                // media work to finish.
                Ui.Until(() => System.IO.Directory.Exists(folder) && System.IO.Directory.GetFiles(folder, "*.png", System.IO.SearchOption.AllDirectories).Length == 1 && !tile.MediaBusy, 30, "the photo");
                using (var photo = new System.Drawing.Bitmap(System.IO.Directory.GetFiles(folder, "*.png", System.IO.SearchOption.AllDirectories)[0]))
                    Assert.Equal((1280, 720), (photo.Width, photo.Height));
                // After the photo the tile goes back to the overview.
                Ui.Until(() => tile.Player.SourceAddress == device.Login("/360p.ts"), what: "the overview again");
                // The settings window created by Setting is still there, so its checkbox can be
                // toggled directly.
                var adaptive = Ui.Find<CheckBox>(Ui.Get<Form>(form, "settingsWindow"), c => c.Text == "Übersicht automatisch optimieren");
                // Turning adaptive quality off makes the small tile play the full stream.
                adaptive.Checked = false;
                Ui.Until(() => tile.Player.SourceAddress == device.Login("/720p.ts"), what: "the full stream without adaptive quality");
                adaptive.Checked = true;
                Ui.Until(() => tile.Player.SourceAddress == device.Login("/360p.ts"), what: "the overview with adaptive quality");
                // Zooming the tile wants the full stream, and it has to decode 1280 pixels wide.
                form.Zoom(tile);
                Ui.Until(() => tile.Player.SourceAddress == device.Login("/720p.ts") && tile.Player.Get("video-params/w") == "1280", 30, "the full stream");
                Assert.False(tile.UsingOverview);
            });
        }

        [Fact]
        public void PtzDialogMovesZoomsStoresTheSpeedAndKeepsPresetsOnTheCamera()
        {
            Ui.Run(() =>
            {
                var device = Start("127.0.0.1");
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Hof", Kind = "ONVIF", Url = device.Login("/720p.ts"), DeviceService = device.Service, SourceId = "video_source_1" }));
                form.Drop(0, "camera:" + form.Config.Cameras[0].Id);
                var tile = Ui.Get<List<Tile>>(form, "tiles")[0];
                var presets = new List<string>();
                // The PTZ button needs a tile with a player.
                Ui.Until(() => tile.Player != null, what: "the tile");
                Ui.InDialog<PtzDialog>(() => Ui.Find<Button>(tile, b => b.AccessibleName == "PTZ").PerformClick(), d =>
                {
                    var status = Ui.Get<Label>(d, "status");
                    // The dialog loads the camera's presets first and reports it in its status.
                    Ui.Until(() => status.Text == "Positionen geladen.", what: "the presets");
                    // Speed 7 becomes a pan velocity of 0.550 in the device log.
                    Ui.Find<PkSlider>(d, x => true).Value = 7;
                    var pad = Ui.Get<PtzJoystick>(d, "pad");
                    // A press at the right edge and vertical middle of the pad means pan right
                    // with no tilt; the protected handler is called by name.
                    Ui.Call(pad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, pad.Width - 1, pad.Height / 2, 0));
                    Ui.Until(() => device.Saw("velocity pan +0.550 tilt +0.000 zoom +0.000"), what: "a move right at speed 7");
                    // Releasing the pad sends a stop, which the status confirms.
                    Ui.Call(pad, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, pad.Width - 1, pad.Height / 2, 0));
                    Ui.Until(() => status.Text == "Gestoppt", what: "the stop");
                    Click(d, "+");
                    // The zoom in uses the same 0.550 speed, and the dialog must be idle before
                    // the next step.
                    Ui.Until(() => device.Saw("velocity pan +0.000 tilt +0.000 zoom +0.550") && !Ui.Get<bool>(d, "busy"), what: "a zoom in");
                    var list = Ui.Get<ComboBox>(d, "presetList");
                    // The name prompt is answered with "Tor" before the save button opens it.
                    Ui.Answer("Speichern", f => Ui.Find<TextBox>(f, t => true).Text = "Tor");
                    Click(d, "Position speichern");
                    Ui.Until(() => status.Text == "Position gespeichert: Tor", what: "the saved preset");
                    // The list after saving holds the device's token for the new preset with its
                    // name.
                    presets.Add(string.Join(",", list.Items.Cast<PtzPreset>().Select(x => x.Token + "=" + x.Name)));
                    Click(d, "Anfahren");
                    Ui.Until(() => status.Text == "Position angefordert: Tor", what: "the recalled preset");
                    // The delete button asks for confirmation, which is answered with "Ja".
                    Ui.Answer("Ja");
                    Click(d, "Position löschen");
                    Ui.Until(() => status.Text == "Position gelöscht.", what: "the removed preset");
                    // After deleting, the list is empty, which gives the "0" in the check below.
                    presets.Add(list.Items.Count.ToString());
                });
                Assert.Equal(new[] { "preset_1=Tor", "0" }, presets);
                // The device log confirms the stop, creation, recall and removal of the preset.
                Assert.True(device.Saw("stop profile_720p") && device.Saw("preset new preset_1 'Tor'") && device.Saw("goto preset preset_1 'Tor'") && device.Saw("preset removed preset_1"));
                // The speed chosen in the dialog is stored with the camera.
                Assert.Equal(7, Store.Load().Cameras[0].PtzSensitivity);
            });
        }

        [Fact]
        public void ATileWithoutPictureAfterTwoSecondsAsksForASynchronizationPointAndLearnsTheProfile()
        {
            Ui.Run(() =>
            {
                // A stream address that takes the connection but never sends a picture.
                var silent = new TcpListener(System.Net.IPAddress.Loopback, 0); silent.Start();
                // The silent listener is stopped in finally even if an assertion fails.
                try
                {
                    // Port 0 lets the system pick a free port, read back from LocalEndpoint, so
                    // every stream address the device gives points at the silent listener.
                    var device = Start("127.0.0.1", streamBase: "http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
                    var camera = new Camera { Name = "Hof", Kind = "ONVIF", Url = device.Login("/720p.ts"), DeviceService = device.Service };
                    // The stored variant has a sealed address and size but no profile token, so
                    // the token has to be learned from the device.
                    camera.StreamVariants.Add(new StreamVariant { Secret = Vault.Seal(device.Login("/720p.ts")), Width = 1280, Height = 720 });
                    var form = Ui.Start(Ui.Saved(camera));
                    form.Drop(0, "camera:" + camera.Id);
                    // The variant is read from the form's configuration so that the learned values
                    // can be seen on it.
                    var variant = form.Config.Cameras[0].StreamVariants[0];
                    // ProfileToken stays empty until the tile, still without a picture, asks the
                    // device.
                    Ui.Until(() => variant.ProfileToken != "", 20, "the learned profile");
                    Assert.Equal(("profile_720p", "http://127.0.0.1:" + device.Service.Split(':')[2].Split('/')[0] + "/onvif/media_service"), (variant.ProfileToken, variant.MediaEndpoint));
                    // The request for a synchronization point has to reach the device for the
                    // learned profile.
                    Ui.Until(() => device.Saw("synchronization point requested for profile_720p"), 10, "the synchronization point");
                }
                finally { silent.Stop(); }
            });
        }

        [Fact]
        public void ChoosePicksTheCamerasSourceThenFullAndOverviewByPixels()
        {
            Ui.Run(() =>
            {
                // The profile token is the last path segment of the address, for example
                // "ch1main".
                Func<string, int, int, string, FoundCamera> profile = (address, w, h, source) => new FoundCamera { Address = address, Width = w, Height = h, Source = source, ProfileToken = address.Substring(address.LastIndexOf('/') + 1) };
                var nvr = new List<FoundCamera> {
                    profile("http://u:p@127.0.0.1/ch1main", 1920, 1080, "s1"), profile("http://u:p@127.0.0.1/ch1sub", 640, 360, "s1"),
                    profile("http://u:p@127.0.0.1/ch1tiny", 320, 180, "s1"), profile("http://u:p@127.0.0.1/ch1none", 0, 0, "s1"),
                    profile("http://u:p@127.0.0.1/ch2main", 2560, 1440, "s2"), profile("http://u:p@127.0.0.2/other", 3840, 2160, "s1") };
                // Null shows as "none"; otherwise the full and overview addresses are unsealed and
                // shown with their widths and the tokens of all variants.
                Func<QualityProfiles.Pair, string> show = pair => pair == null ? "none" : Vault.Open(pair.FullSecret) + " " + pair.FullWidth + " | " + Vault.Open(pair.OverviewSecret) + " " + pair.OverviewWidth
                    + " | " + string.Join(",", pair.Variants.Select(v => v.ProfileToken));
                // Without a source, the profile with the camera's address (credentials aside) names it.
                Assert.Equal("http://u:p@127.0.0.1/ch1main 1920 | http://u:p@127.0.0.1/ch1sub 640 | ch1main,ch1sub,ch1tiny",
                    show(QualityProfiles.Choose(new Camera { Url = "http://127.0.0.1/ch1sub" }, nvr)));
                // Source s2 offers only ch2main, so there is no overview: that part stays blank
                // with width 0.
                Assert.Equal("http://u:p@127.0.0.1/ch2main 2560 |  0 | ch2main", show(QualityProfiles.Choose(new Camera { Url = "http://127.0.0.1/x", SourceId = "s2" }, nvr)));
                // Without a source and with no profile at this address, nothing is chosen on
                // 127.0.0.1.
                Assert.Equal("none", show(QualityProfiles.Choose(new Camera { Url = "http://127.0.0.1/x" }, nvr)));
                Assert.Equal("http://u:p@127.0.0.2/other 3840 |  0 | other", show(QualityProfiles.Choose(new Camera { Url = "http://127.0.0.2/x" }, nvr)));
            });
        }

        [Fact]
        public void ShowAllCamerasFoldsDuplicatesGivesEachActiveCameraOneSlotAndGrowsTheRows()
        {
            Ui.Run(() =>
            {
                // Builds a camera from a name and an address.
                Func<string, string, Camera> camera = (name, url) => new Camera { Name = name, Url = url };
                // Two cameras share the name Hof with different addresses, and two cameras have no
                // address.
                Camera hof = camera("Hof", "http://127.0.0.1:1/a.ts"), again = camera("Hof", "http://127.0.0.1:1/b.ts"), tor = camera("Tor", "http://127.0.0.1:1/c.ts"),
                    virtualCam = camera("Virtual Cam", "http://127.0.0.1:1/d.ts"), empty = camera("Leer", ""), hall = camera("Halle Eingang 1", "");
                var settings = Ui.Saved(hof, again, tor, virtualCam, empty, hall);
                settings.Columns = 2; settings.Rows = 1;
                // Six slots for a 2×1 wall, holding the second Hof, Virtual Cam and the first Hof.
                settings.Slots.AddRange(new[] { "", again.Id, virtualCam.Id, hof.Id, "", "" });
                var form = Ui.Start(settings);
                Setting(form, "Kameras verwalten", "Alle Kameras anzeigen");
                // The result must be the same in memory and as saved to disk.
                foreach (var saved in new[] { form.Config, Store.Load() })
                {
                    // Only one Hof remains, and the order of the others is kept.
                    Assert.Equal(new[] { "Hof", "Tor", "Virtual Cam", "Leer", "Halle Eingang 1" }, saved.Cameras.Select(c => c.Name));
                    // Tor, Hof and Halle Eingang 1 fill the first slots in that order; Virtual Cam
                    // loses its slot and Leer gets none.
                    Assert.Equal(new[] { tor.Id, hof.Id, hall.Id, "", "", "" }, saved.Slots);
                    // The columns stay at 2 and the rows grow from 1 to 2.
                    Assert.Equal((2, 2), (saved.Columns, saved.Rows));
                }
            });
        }

        [Fact]
        public void ProfilesEscapeTheLoginIntoTheStreamAddressSoThatItLogsInAgain()
        {
            Ui.Run(() =>
            {
                // The login holds a space and the symbols &, :, @, # and <, all of which have
                // meaning inside a URL.
                var device = Start("127.0.0.1", "ad min&co", "p:w@#1<");
                var main = Onvif.Profiles(device.Service, "ad min&co", "p:w@#1<")[0];
                // Each symbol is percent-encoded: space %20, & %26, : %3A, @ %40, # %23, < %3C.
                Assert.Equal(device.Stream.Replace("//", "//ad%20min%26co:p%3Aw%40%231%3C@") + "/720p.ts", main.Address);
                var camera = new Camera { Url = main.Address, DeviceService = device.Service, SourceId = main.Source };
                // Read seals the escaped address as the full stream, and opening it gives back the
                // same text.
                Assert.Equal(main.Address, Vault.Open(QualityProfiles.Read(new[] { camera }).Single().FullSecret));
            });
        }

        [Fact]
        public void AHeadWithoutZoomAndPresetsIsDetectedAsSuchAndItsMovesLeaveTheZoomOut()
        {
            Ui.Run(() =>
            {
                // The device offers no zoom and no presets.
                var device = Start("127.0.0.1", extra: "--no-zoom --max-presets 0");
                var ptz = Onvif.DetectPtz(new Camera { Url = device.Login("/720p.ts"), DeviceService = device.Service });
                // Detection finds pan and tilt only, with presets unsupported, no preset slots and
                // the 720p profile token.
                Assert.Equal((true, false, false, 0, "profile_720p"), (ptz.PanTilt, ptz.Zoom, ptz.PresetsSupported, ptz.MaxPresets, ptz.Token));
                // The pulse is given a nonzero third argument, yet the log below shows zoom
                // +0.000.
                var pulse = ptz.Pulse(1, 0, 1);
                Ui.Until(() => pulse.IsCompleted, what: "the pulse");
                // The pulse must finish without a fault.
                Assert.Null(pulse.Exception);
                // The stop sent after the pulse names pan and tilt but not zoom.
                Assert.True(device.Saw("velocity pan +0.217 tilt +0.000 zoom +0.000") && device.Saw("stop profile_720p (pan/tilt True, zoom False)"));
            });
        }

        [Fact]
        public void AStoredProfileIsAskedForASynchronizationPointDirectlyButOnlyOnTheCamerasHost()
        {
            Ui.Run(() =>
            {
                var device = Start("127.0.0.1");
                // The media endpoint sits next to the device service on the same host and port.
                string media = device.Service.Replace("device_service", "media_service");
                // Each request uses a camera with one stored 360p variant whose token and media
                // endpoint are already known.
                Func<string, Onvif.SynchronizationResult> request = endpoint =>
                {
                    var camera = new Camera { Url = device.Login("/720p.ts") };
                    camera.StreamVariants.Add(new StreamVariant { Secret = Vault.Seal(device.Login("/360p.ts")), ProfileToken = "profile_360p", MediaEndpoint = endpoint });
                    return Onvif.RequestFirstFrame(camera, device.Login("/360p.ts"));
                };
                var other = request(media.Replace("127.0.0.1", "127.0.0.2"));
                Assert.False(other.Requested || device.Saw("synchronization point"));
                var direct = request(media);
                // On the camera's host the stored token is used directly, so no profile list is
                // fetched and Profiles stays null.
                Assert.True(direct.Requested && direct.Profiles == null && device.Saw("synchronization point requested for profile_360p"));
            });
        }
    }
}
