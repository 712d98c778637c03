/*
 * On first start, looks for an earlier settings file in two per-user folders and copies the best
 * one, with its licence files, into the store folder. It does nothing once the store's settings
 * file exists. Candidates that cannot be read or deserialized are skipped. The source folders are
 * only read and are never changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Serialization;

namespace CalsaLor
{
    public static class ProfileMigration
    {
        /// <summary>
        /// Builds a path under the machine-wide application data folder that ends in the current
        /// Windows user's SID, so each account gets its own folder.
        /// </summary>
        public static string CanonicalFolder { get { return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "SeldeRia", "RalroLor", "Users",
            UserSid); } }
        /// <summary>
        /// The current user's SID. Mono has none and throws, so there the Unix account gives a
        /// stable S-1-22-1-uid, the form Windows uses for Unix users.
        /// </summary>
        public static string UserSid { get { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return "S-1-22-1-" + getuid(); } } }
        [System.Runtime.InteropServices.DllImport("libc")] static extern uint getuid();

        public static void Initialize()
        {
            Directory.CreateDirectory(Store.Folder);
            if (File.Exists(Store.FilePath)) return;
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Duplicate paths are removed case-insensitively, so the same folder is never read
            // twice.
            var userFolders = new[] { Path.Combine(localApp, "CalsaLor"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData",
                    "Local", "Packages", "OpenAI.Codex_2p2nqsd0c76g0", "LocalCache", "Local", "CalsaLor") }
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Settings best = null; string bestFolder = null; DateTime bestTime = DateTime.MinValue;
            foreach (string folder in userFolders)
            {
                try
                {
                    string candidate = Path.Combine(folder, "settings.xml");
                    if (!File.Exists(candidate)) continue;
                    Settings settings;
                    using (var input = File.OpenRead(candidate))
                        settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(input);
                    settings.Normalize();
                    foreach (var camera in settings.Cameras) { string unused = camera.Url; }
                    var time = File.GetLastWriteTimeUtc(candidate);
                    // The file with more cameras wins, and on a tie the later write time wins. For
                    // example, 3 cameras against 5 picks the 5, while 4 against 4 picks the newer
                    // file.
                    if (best == null || settings.Cameras.Count > best.Cameras.Count
                        || (settings.Cameras.Count == best.Cameras.Count && time > bestTime))
                    { best = settings; bestFolder = folder; bestTime = time; }
                }
                catch { }
            }
            if (best == null) return;
            string[] licenseFiles = { "license.dat", "owner-key.dpapi", "activation-key.dpapi", "device.id" };
            foreach (string file in licenseFiles)
            {
                string source = Path.Combine(bestFolder, file);
                // Files already in the store are never overwritten, so licence data that is
                // already present takes precedence over the migrated copies.
                if (File.Exists(source) && !File.Exists(Path.Combine(Store.Folder, file)))
                    File.Copy(source, Path.Combine(Store.Folder, file));
            }
            string owner = Path.Combine(Store.Folder, "owner-key.dpapi"), activation = Path.Combine(
                Store.Folder, "activation-key.dpapi");
            if (File.Exists(owner) && !File.Exists(activation)) File.Copy(owner, activation);
            // The settings are saved only after the licence files are copied, and the marker text
            // records the time and the camera count.
            Store.Save(best);
            File.WriteAllText(Path.Combine(Store.Folder, "profile-migration.txt"),
                "Profilübernahme abgeschlossen: " + DateTime.UtcNow.ToString("O") + "; Kameras: "
                + best.Cameras.Count + ". Bisherige Daten unverändert erhalten.");
        }
    }
}
