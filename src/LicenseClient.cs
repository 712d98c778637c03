/*
 * Holds the licence state for one Windows user. It derives a device ID from hardware serials,
 * falling back to the machine GUID or a stored random ID, and loads a cached lease that is
 * encrypted with DPAPI and checked again on load. It talks to the licence server to activate,
 * check, deactivate or move the activation to a newer device ID. Every server answer is a signed
 * envelope that Verify checks before it replaces lease and envelope and Save writes it back.
 * Deadlines are compared against Now, which adds a monotonic stopwatch to the last trusted time,
 * so a clock turned back does not extend them; onlineBusy lets only one network exchange run at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CalsaLor
{
    public sealed class LicenseClient
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. A cache protected with other entropy
        /// or by another Windows user fails to decrypt, and the constructor then starts without a
        /// lease.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SeldeRia.CameraWall.License.v1");

        /// <summary>
        /// Counts seconds since anchor was last set. It is restarted every time anchor changes, so
        /// that Now can add its elapsed time.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// The ID and binding computed from this machine at start-up. They stay fixed even when
        /// DeviceId falls back to the legacy ID, and MigrateIdentity uses them as its target.
        /// </summary>
        readonly string preferredDevice, preferredBinding, cacheFile;
        /// <summary>
        /// envelope is the signed server answer exactly as received, which is what Save stores and
        /// the constructor verifies again; lease is the payload that Verify returned from it.
        /// </summary>
        Dictionary<string, object> lease, envelope;
        /// <summary>
        /// offset is server time minus local Unix time; anchor is the trusted time at the last
        /// stopwatch restart; lastSeen is the highest Now ever saved; lastServerTime is the
        /// server_time of the accepted lease, and older answers are refused.
        /// </summary>
        long offset, anchor, lastSeen, lastServerTime;
        /// <summary>
        /// rollback blocks Active and makes Due true until an accepted online answer clears it.
        /// onlineBusy is set while MigrateIdentity or Request is talking to the server.
        /// </summary>
        bool rollback, onlineBusy;
        /// <summary>
        /// Set when a migration attempt starts and cleared only by a definite answer, so a timeout,
        /// an exception or a stale reply leaves it set.
        /// </summary>
        bool identityOutcomeUnknown;
        /// <summary>
        /// Earliest time for the next unforced check after a failed request; identityRetryAt does
        /// the same for migration attempts.
        /// </summary>
        DateTime retryAt = DateTime.MinValue;
        DateTime identityRetryAt = DateTime.MinValue;

        public string DeviceId { get; private set; }
        public string RequestMailStatus { get; private set; }
        public bool PcRestricted { get { object value; return lease != null && lease.TryGetValue("pc_restricted", out value) && value is bool && (bool)value; } }
        public string BindingType { get; private set; }
        public string CustomerName { get { return lease == null ? "" : Json.String(lease, "customer_name") ?? ""; } }
        /// <summary>
        /// Returns an empty dictionary when no lease is held, so callers can look up features
        /// without testing for null.
        /// </summary>
        public Dictionary<string, object> Features { get { return lease == null ? new Dictionary<string, object>() : (Dictionary<string, object>)lease["features"]; } }
        /// <summary>
        /// The licence key of the last successful activation, "" otherwise. Busy marks a running
        /// update check of the licence dialog.
        /// </summary>
        public string Key = "";
        public bool Busy;
        public string Message = "Zur ersten Aktivierung bitte den Lizenzschlüssel eingeben und eine Internetverbindung herstellen.";
        /// <summary>
        /// True only while the lease status is active, the simulation feature is true, no rollback
        /// was found, and Now is before offline_grace_until and, if one is set, before expires_at.
        /// A cached lease therefore stops counting at its grace end unless an online answer renews
        /// it.
        /// </summary>
        public bool Active
        {
            get
            {
                object value;
                return lease != null
                    && Json.String(lease, "status") == "active"
                    && Features.TryGetValue("simulation", out value) && value is bool && (bool)value
                    && !rollback
                    && Now < Json.Number(lease, "offline_grace_until")
                    && (lease["expires_at"] == null || Now < Json.Number(lease, "expires_at"));
            }
        }
        public bool Allows(string name) { object value; return Active && Features.TryGetValue(name, out value) && value is bool && (bool)value; }
        /// <summary>
        /// Takes the later of corrected wall time and anchor plus stopwatch time. Example: anchor
        /// 1,000,000 set ten seconds ago, offset 0, and the PC clock turned back one hour gives
        /// 996,410 for the first term, so Now returns 1,000,010.
        /// </summary>
        public long Now { get { return Math.Max(UnixNow() + offset, anchor + (long)clock.Elapsed.TotalSeconds); } }
        /// <summary>
        /// True once the signed next_check_at is reached, or at once after a rollback.
        /// </summary>
        public bool Due { get { return lease != null && (rollback || Now >= Json.Number(lease, "next_check_at")); } }
        /// <summary>
        /// Check and Deactivate need this token; without it they never contact the server.
        /// </summary>
        public bool HasActivation { get { return lease != null && !string.IsNullOrEmpty(Json.String(lease, "activation_token")); } }
        public bool IsDemoLicense { get { return lease != null && Json.String(lease, "license_kind") == "demo"; } }
        public bool IsTrial { get { object value; return lease != null && Json.String(lease, "license_kind") == "demo" && lease.TryGetValue("is_trial", out value) && value is bool && (bool)value; } }
        /// <summary>
        /// Returns 0 when the lease has no expiry.
        /// </summary>
        public long ExpiresAt { get { return lease != null && lease["expires_at"] != null ? Json.Number(lease, "expires_at") : 0; } }
        public long GraceUntil { get { return lease != null ? Json.Number(lease, "offline_grace_until") : 0; } }
        public long LastOnline { get { return lease != null ? Json.Number(lease, "server_time") : 0; } }
        public bool Deactivated { get { return lease != null && Json.String(lease, "status") == "deactivated"; } }

        /// <summary>
        /// The device ID is computed before the cache is read, because Verify matches the lease
        /// against it. anchor starts at local time so Now works when there is no cache.
        /// </summary>
        public LicenseClient(string profile)
        {
            Directory.CreateDirectory(profile);
            cacheFile = Path.Combine(profile, "license.dat");
            string binding;
            DeviceId = Fingerprint(profile, out binding);
            BindingType = binding;
            preferredDevice = DeviceId; preferredBinding = binding;
            anchor = UnixNow();
            try
            {
                if (File.Exists(cacheFile))
                {
                    // Any failure while decrypting, parsing or verifying reaches the outer catch,
                    // which drops the cached lease.
                    var saved = Json.Read(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(cacheFile), Entropy, DataProtectionScope.CurrentUser)));
                    envelope = (Dictionary<string, object>)saved["envelope"];
                    // If the lease was signed for the legacy ID, DeviceId and BindingType switch
                    // to that ID while preferredDevice keeps the hardware one, which lets
                    // MigrateIdentity move the activation later.
                    try { lease = Verify(envelope, DeviceId); }
                    catch
                    {
                        string legacy = LegacyDeviceId(profile);
                        if (legacy == null) throw;
                        lease = Verify(envelope, legacy);
                        DeviceId = legacy; BindingType = "windows-v1";
                    }
                    offset = Json.Number(saved, "offset");
                    lastSeen = Json.Number(saved, "last_seen");
                    lastServerTime = Json.Number(lease, "server_time");
                    // Allows five minutes of drift. Example: lastSeen 1,000,000 and corrected time
                    // 999,600 gives 999,600 < 999,700, so rollback is true.
                    rollback = UnixNow() + offset < lastSeen - 300;
                    // The stopwatch restarts from at least lastSeen, so Now never falls below the
                    // last saved time, even when the clock was turned back.
                    anchor = Math.Max(UnixNow() + offset, lastSeen);
                    clock.Restart();
                    Message = rollback ? "Die PC-Uhr wurde zurückgestellt. Bitte die Lizenz online prüfen."
                        : Active ? "Lizenz aktiv. Die nächste Online-Prüfung erfolgt automatisch innerhalb von 24 Stunden."
                        : "Die gespeicherte Freigabe ist abgelaufen oder gesperrt. Bitte online prüfen.";
                }
            }
            catch { lease = null; envelope = null; Message = "Die gespeicherte Lizenz konnte nicht geprüft werden. Bitte erneut aktivieren."; }
        }
        public static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        /// <summary>
        /// Turns Unix seconds into local time for the dates shown in messages.
        /// </summary>
        public static DateTime Date(long value) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value).ToLocalTime(); }
        /// <summary>
        /// Gives the same hardware-first ID without an instance; it can create device.id.
        /// </summary>
        public static string GetDeviceId(string profile) { string binding; return Fingerprint(profile, out binding); }

        /// <summary>
        /// Hashes, in order of preference, hardware serials (binding hardware-v2), the Windows
        /// MachineGuid, or a random ID kept as device.id in the profile (both windows-v1). The
        /// result is 64 lower-case hex characters from SHA-256.
        /// </summary>
        static string Fingerprint(string profile, out string binding)
        {
            string value = null;
            var secrets = new List<string>();
            var hardwareQueries = new[] { new[] { "Win32_ComputerSystemProduct", "UUID" }, new[] { "Win32_BaseBoard", "SerialNumber" } };
            foreach (var query in hardwareQueries)
            {
                try
                {
                    // The query text comes only from the fixed table above. A failing query or the
                    // two-second timeout just skips that source.
                    using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT " + query[1] + " FROM " + query[0],
                        new EnumerationOptions { Timeout = TimeSpan.FromSeconds(2) }))
                    using (var found = searcher.Get())
                        foreach (ManagementObject item in found)
                        {
                            string number = Convert.ToString(item[query[1]]).Trim().ToUpperInvariant();
                            string compact = number.Replace(" ", "").Replace("-", "").Replace(".", "");
                            // Rejects short values, placeholder texts and values made only of 0
                            // and F. Example: "0000-0000" compacts to "00000000", which trims to
                            // empty and is dropped.
                            if (compact.Length >= 4 && compact.Trim('0', 'F').Length != 0
                                && compact != "TOBEFILLEDBYOEM" && compact != "DEFAULTSTRING"
                                && compact != "SYSTEMSERIALNUMBER" && compact != "NONE" && compact != "UNKNOWN")
                                secrets.Add(query[0] + ":" + number);
                        }
                }
                catch { }
            }
            // Sorting makes the ID independent of the order WMI returns objects in; the joined
            // text keeps each class name as a prefix.
            if (secrets.Count > 0) { secrets.Sort(StringComparer.Ordinal); value = string.Join("|", secrets); binding = "hardware-v2"; }
            else binding = "windows-v1";
            if (value == null)
            {
                try
                {
                    // The 64-bit registry view reads the same MachineGuid from both 32-bit and
                    // 64-bit processes.
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        value = Convert.ToString(key.GetValue("MachineGuid"));
                }
                catch { }
            }
            if (string.IsNullOrEmpty(value))
            {
                string file = Path.Combine(profile, "device.id");
                Directory.CreateDirectory(profile);
                // Written only once, so the random ID stays the same on later starts as long as
                // the profile folder is kept.
                if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N"));
                value = File.ReadAllText(file).Trim();
            }
            // The extra "v2|" keeps a hash of hardware serials apart from a windows-v1 hash of the
            // same text.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("SeldeRia|camera-wall|" + (binding == "hardware-v2" ? "v2|" : "") + value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Recomputes the windows-v1 ID without the hardware step. Unlike Fingerprint, it never
        /// creates device.id and returns null when neither source exists, so the constructor then
        /// rethrows the first Verify error.
        /// </summary>
        static string LegacyDeviceId(string profile)
        {
            string value = null;
            try { using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    value = Convert.ToString(key.GetValue("MachineGuid")); } catch { }
            if (string.IsNullOrEmpty(value)) { string file = Path.Combine(profile, "device.id"); if (!File.Exists(file)) return null; value = File.ReadAllText(file).Trim(); }
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("SeldeRia|camera-wall|" + value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Checks an envelope's signature and content and returns the parsed payload. Each rule
        /// below throws, and every caller treats any exception as having no valid answer.
        /// </summary>
        public static Dictionary<string, object> Verify(Dictionary<string, object> signed, string device)
        {
            if (Json.String(signed, "algorithm") != "RSA-SHA256" || Json.String(signed, "key_id") != "selderia-license-2026-01")
                throw new InvalidDataException("Unbekannte Lizenzsignatur.");
            byte[] payload = Convert.FromBase64String(Json.String(signed, "payload_base64"));
            byte[] signature = Convert.FromBase64String(Json.String(signed, "signature"));
            // Sizes are checked before any crypto or parsing is done.
            if (payload.Length > 32768 || signature.Length != 384) throw new InvalidDataException("Lizenzantwort zu groß.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of any persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString("<RSAKeyValue><Modulus>scuhwc1Ntz24QxmHhuT25txyxncmkWxBg5aTApAgH4VI/O6ueEjKfbkc3Cvdjw4G4hqHOqD/OXbU6Rzsdh1k0UiwK0SazngHK2CSwQeav5ZdCDcwnR84gg1riv60rQQfAZz/HF7PWG4n+1wsQCnosmqU9tKPgBXTmYQKdvI3AIoFVkV/6B/QVIgTMBVEgockJrHG8XlQySf/dgA11PsUBJ88NP3uRqVnOaYEOCqzMh+zn+QN+RJNY904bt4WZJ5S5WGCh0ZyV9iH/BqNUXeoCMOQkNHqX7CJZnMAz5PpBOrvFhXRVuvDRpn9tHepOV9QvbbMiTPTO/GtRWMngeDlrWCsNy+eiZHgoxueACvGjGDtFDYrtakQ7+YxpytzPHDf0wRc4xg1BErHCd8XDdt2Pse+jUWQUmJBAXfS0BE3FQDukjAYrYKpl2z0af+nVRHaNdi9b9tuHYypz6eWu+gk1BId4RQuFjDUaL5cGrH0c8TxgTi1zpLbov/Y54TBL39/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // PKCS#1 v1.5 with SHA-256 over the raw payload bytes. The payload is parsed only
                // after this passes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Lizenzsignatur ungültig.");
            }
            // The strict decoder throws on invalid UTF-8 instead of replacing bytes.
            var value = Json.Read(new UTF8Encoding(false, true).GetString(payload));
            // The device match makes a lease copied onto another PC fail here.
            if (Json.Number(value, "schema_version") != 1 || Json.String(value, "product_slug") != "camera-wall" || Json.String(value, "device_id") != device)
                throw new InvalidDataException("Die Lizenz gehört zu einem anderen Produkt oder Gerät.");
            string status = Json.String(value, "status");
            if (status != "active" && status != "revoked" && status != "expired" && status != "deactivated") throw new InvalidDataException("Unbekannter Lizenzstatus.");
            long now = Json.Number(value, "server_time"), normalCheck = Json.Number(value, "next_check_at"), grace = Json.Number(value, "offline_grace_until");
            // Deadlines must lie within fixed windows after server_time: the next check within one
            // day, the grace within seven days, and the check no later than the grace. Example: an
            // active lease with grace at T+604800 but expires_at at T+3600 is rejected.
            if (now < 1700000000 || normalCheck < now || normalCheck > now + 86400 || grace < now || grace > now + 604800 || normalCheck > grace || (value["expires_at"] != null && status == "active" && grace > Json.Number(value, "expires_at"))) throw new InvalidDataException("Ungültige Lizenzfristen.");
            if (status == "active")
            {
                var features = (Dictionary<string, object>)value["features"];
                // An active lease needs a boolean simulation flag and a 64-character activation
                // token.
                if (!features.ContainsKey("simulation") || !(features["simulation"] is bool) || Json.String(value, "activation_token") == null || Json.String(value, "activation_token").Length != 64)
                    throw new InvalidDataException("Unvollständige Funktionsfreigabe.");
                // Listed features may be missing, but any that are present must be booleans.
                foreach (string feature in new[] { "simulation", "model_import", "materials", "lighting", "photo", "room", "interior", "project_save", "export_image", "export_presentation", "customer_links" })
                    if (features.TryGetValue(feature, out object enabled) && !(enabled is bool))
                        throw new InvalidDataException("Ungültige Funktionsfreigabe.");
            }
            return value;
        }
        static bool HasMachine(Dictionary<string, object> features)
        {
            if (!features.TryGetValue("brands", out object brands) || !(brands is System.Collections.IEnumerable)) return false;
            foreach (object brand in (System.Collections.IEnumerable)brands)
                if (Convert.ToString(brand) == "reichenbacher" || Convert.ToString(brand) == "rover") return true;
            return false;
        }
        /// <summary>
        /// Does nothing without an envelope. lastSeen only rises, and it is the value the next
        /// start compares against to detect a rollback.
        /// </summary>
        public void Save()
        {
            if (envelope == null) return;
            lastSeen = Math.Max(lastSeen, Now);
            string saved = Json.Write(new { envelope, offset, last_seen = lastSeen });
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(saved), Entropy, DataProtectionScope.CurrentUser);
            // The data is written to a side file first and then swapped in. File.Replace needs an
            // existing target, so the first save uses Move, and an interrupted write leaves the
            // old cache readable.
            string tmp = cacheFile + ".new";
            File.WriteAllBytes(tmp, protectedData);
            if (File.Exists(cacheFile)) File.Replace(tmp, cacheFile, null); else File.Move(tmp, cacheFile);
        }

        public async Task<bool> Activate(string key)
        {
            // The key is trimmed, and the current ID and binding are sent, so a legacy fallback
            // activates under the legacy ID.
            bool ok = await Request("activate", new { license_key = key.Trim(), device_id = DeviceId, binding_type = BindingType, device_name = Environment.MachineName, app_version = "2.2.3" });
            if (ok) Key = key.Trim();
            return ok;
        }

        async Task MigrateIdentity()
        {
            // Runs only for an activated legacy lease whose hardware ID differs, with no other
            // exchange running and at most once every five minutes.
            if (!HasActivation || Deactivated || BindingType != "windows-v1" || preferredBinding != "hardware-v2" || DeviceId == preferredDevice || onlineBusy || DateTime.UtcNow < identityRetryAt) return;
            // Marked unknown before sending. A timeout or exception keeps it that way, and Check
            // then holds off regular checks until a later attempt gets a clear answer.
            onlineBusy = true; identityOutcomeUnknown = true;
            identityRetryAt = DateTime.UtcNow.AddMinutes(5);
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 262144 })
                {
                    var payload = new { device_id = DeviceId, new_device_id = preferredDevice, activation_token = Json.String(lease, "activation_token"), app_version = "2.2.3" };
                    var response = await client.PostAsync("https://licenses.selderia.example/api/v1/products/camera-wall/licenses/migrate-device", new StringContent(Json.Write(payload), Encoding.UTF8, "application/json"));
                    // A refused migration is a definite answer: the old ID stays, and regular
                    // checks go on with it.
                    if (!response.IsSuccessStatusCode) { identityOutcomeUnknown = false; return; }
                    string json = await response.Content.ReadAsStringAsync();
                    var next = Json.Read(json);
                    // The new lease must be signed for the hardware ID, not the one sent as
                    // device_id.
                    var verified = Verify(next, preferredDevice);
                    // A stale answer returns with the outcome still unknown, so it is retried
                    // after identityRetryAt.
                    if (Json.Number(verified, "server_time") < lastServerTime) return;
                    DeviceId = preferredDevice; BindingType = preferredBinding;
                    envelope = next; lease = verified; lastServerTime = Json.Number(verified, "server_time");
                    // Time is resynchronised exactly as in Request, and Save then stores the new
                    // envelope.
                    offset = lastServerTime - UnixNow(); anchor = lastServerTime; clock.Restart(); lastSeen = lastServerTime; rollback = false;
                    Save();
                    identityOutcomeUnknown = false;
                }
            }
            catch { }
            finally { onlineBusy = false; }
        }

        /// <summary>
        /// Without an activation this only reports the cached state. Migration runs first, so a
        /// check can use the new ID in the same call.
        /// </summary>
        public async Task<bool> Check(bool force)
        {
            if (!HasActivation) return Active;
            await MigrateIdentity();
            // While a migration is unconfirmed, no check is sent with the old ID; the cached lease
            // and its signed grace period decide.
            if (identityOutcomeUnknown && BindingType == "windows-v1") { Message = "Die Umstellung der PC-Kennung ist noch unbestätigt. Die signierte Offline-Frist bleibt unverändert; wir versuchen es erneut."; return Active; }
            // force skips both the next_check_at wait and the five-minute back-off after failures.
            if (!force && (!Due || DateTime.UtcNow < retryAt)) return Active;
            return await Request("check", new { activation_token = Json.String(lease, "activation_token"), device_id = DeviceId, app_version = "2.2.3" });
        }
        public async Task<bool> Deactivate()
        {
            // Returns false at once, with no request, when no activation is held.
            if (!HasActivation) return false;
            return await Request("deactivate", new { activation_token = Json.String(lease, "activation_token"), device_id = DeviceId, app_version = "2.2.3" });
        }

        /// <summary>
        /// Sends one POST and sets lease, Message and the result from it. While another exchange
        /// runs, it returns the current Active without sending anything.
        /// </summary>
        async Task<bool> Request(string action, object input)
        {
            if (onlineBusy) return Active;
            onlineBusy = true;
            try
            {
                // This setting is process-wide and covers every later HTTPS request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Redirects are not followed, so a 3xx answer counts as a failure. Answers above
                // 64 KiB make the read throw and fall into the catch below.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 65536 })
                {
                    client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                    var response = await client.PostAsync("https://licenses.selderia.example/api/v1/products/camera-wall/licenses/" + action, new StringContent(Json.Write(input), Encoding.UTF8, "application/json"));
                    if (!response.IsSuccessStatusCode)
                    {
                        if (action == "trial")
                        {
                            string detail = null;
                            try { detail = Json.String(Json.Read(await response.Content.ReadAsStringAsync()), "message"); } catch { }
                            Message = response.StatusCode == (HttpStatusCode)429 ? "Zu viele Demo-Anfragen. Bitte später erneut versuchen." :
                                !string.IsNullOrEmpty(detail) && detail.Length <= 300 ? detail :
                                "Die 14-Tage-Demo konnte nicht freigeschaltet werden. Bitte Internetverbindung prüfen und erneut versuchen.";
                            return false;
                        }
                        // Only for a check do 401 and 403 remove the lease and delete the cache.
                        // For activate and deactivate, the same codes only set a message.
                        if (action == "check" && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                        {
                            lease = null; envelope = null; if (File.Exists(cacheFile)) File.Delete(cacheFile);
                            Message = "Die Aktivierung wurde nicht bestätigt. Bitte erneut aktivieren.";
                            return false;
                        }
                        if (response.StatusCode == HttpStatusCode.Conflict) { Message = "Alle Geräteplätze sind belegt. Bitte einen Geräteplatz in der Lizenzverwaltung freigeben."; return false; }
                        if (response.StatusCode == HttpStatusCode.Forbidden) { Message = "Diese Lizenz ist an einen anderen PC gebunden oder nicht freigegeben. Bitte SeldeRia kontaktieren."; return false; }
                        if (response.StatusCode == HttpStatusCode.Unauthorized) { Message = "Lizenzschlüssel ungültig."; return false; }
                        // Any other failing status goes to the catch, which keeps the cached
                        // lease.
                        throw new HttpRequestException("Lizenzserver derzeit nicht erreichbar.");
                    }
                    string json = await response.Content.ReadAsStringAsync();
                    var next = Json.Read(json);
                    // Any envelope the server sends must match the current DeviceId.
                    var verified = Verify(next, DeviceId);
                    // This refuses a replayed or older lease, which could otherwise bring back
                    // earlier deadlines.
                    if (Json.Number(verified, "server_time") < lastServerTime) throw new InvalidDataException("Veraltete Lizenzantwort.");
                    envelope = next; lease = verified;
                    // The server's clock becomes the reference. Example: server_time 1,800,000,000
                    // with local time 1,799,999,900 gives offset 100, and the stopwatch restarts
                    // from the server time.
                    lastServerTime = Json.Number(lease, "server_time"); offset = lastServerTime - UnixNow(); anchor = lastServerTime; clock.Restart();
                    lastSeen = lastServerTime; rollback = false; Save(); identityOutcomeUnknown = false;
                    Message = Active ? (IsTrial ? "14-Tage-Demo aktiv bis " + Date(ExpiresAt).ToString("dd.MM.yyyy HH:mm") + "." : "Lizenz online bestätigt. Automatische Prüfung alle 24 Stunden.") :
                        Json.String(lease, "status") == "deactivated" ? "Gerät abgemeldet. Der Geräteplatz ist wieder frei." :
                        IsTrial ? "Die 14-Tage-Demo ist abgelaufen oder gesperrt. Für die weitere Nutzung einen Lizenzschlüssel eingeben." : "Die Lizenz ist gesperrt oder abgelaufen.";
                    return Active;
                }
            }
            catch
            {
                // Network errors, timeouts, failed verification and stale answers all end here,
                // leaving the lease unchanged and delaying unforced checks by five minutes.
                retryAt = DateTime.UtcNow.AddMinutes(5);
                Message = Active ? "Keine bestätigte Online-Antwort. Die bisherige Offline-Freigabe gilt bis " + Date(GraceUntil).ToString("dd.MM.yyyy HH:mm") + "."
                    : "Keine bestätigte Online-Antwort. Internetverbindung und PC-Uhr prüfen, anschließend erneut versuchen.";
                return Active;
            }
            finally { onlineBusy = false; }
        }
    }
}
