/*
 * Works out which ONVIF stream profiles of a camera's device serve as its full-quality stream and
 * its overview stream. Read queries each camera's device service with the credentials taken from
 * its URL. Choose narrows the returned profiles to the camera's own source and then picks them by
 * pixel count. The chosen addresses pass through Vault.Seal before they are stored in a Pair, and
 * cameras that fail or match nothing are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CalsaLor
{
    /// <summary>
    /// Root of the XML media ownership record. Because XmlSerializer keeps field initializers for
    /// omitted elements, a missing Finalized reads as true and a missing Version as 1.
    /// </summary>
    [XmlRoot("RalroLorMedia")]
    public class MediaOwnership
    {
        public int Version = 1;
        public string CameraId = "";
        public string CameraName = "";
        public string Kind = "";
        public DateTime CreatedUtc;
        public long FileLength;
        public long LastWriteUtcTicks;
        public bool Finalized = true;
        public string UserSid = "";
    }

    public class MediaEntry
    {
        public string Path, CameraId, CameraName, Kind;
        public DateTime CreatedUtc;
        public long Size;
        public bool Owned, Recording;
    }

    public static class QualityProfiles
    {
        public sealed class Pair
        {
            public string Id, OriginalSecret, FullSecret, OverviewSecret;
            public int FullWidth, FullHeight, OverviewWidth, OverviewHeight;
            public List<StreamVariant> Variants = new List<StreamVariant>();
        }
        /// <summary>
        /// Removes the user name and password, so two addresses that differ only in credentials
        /// compare equal.
        /// </summary>
        private static string Endpoint(string address)
        {
            return new UriBuilder(address) { UserName = "", Password = "" }.Uri.AbsoluteUri;
        }

        public static Pair Choose(Camera camera, List<FoundCamera> profiles)
        {
            // Profiles without a size are dropped, and hosts are compared without regard to case.
            // An address that cannot be parsed throws, and Read swallows that for the camera.
            var same = profiles.Where(p => p.Width > 0 && p.Height > 0
                && new Uri(p.Address).Host.Equals(new Uri(camera.Url).Host, StringComparison.OrdinalIgnoreCase)).ToList();
            var bySource = same.Where(p => p.Source == camera.SourceId).ToList();
            // With no SourceId match, the source is taken from a profile whose credential-free
            // address equals the camera's. Failing that, all profiles are used, but only when the
            // host exposes a single source.
            if (bySource.Count == 0)
            {
                FoundCamera matched = same.FirstOrDefault(p => Endpoint(p.Address) == Endpoint(camera.Url));
                if (matched != null) bySource = same.Where(p => p.Source == matched.Source).ToList();
                else if (same.Select(p => p.Source).Distinct().Count() == 1) bySource = same;
            }
            if (bySource.Count == 0) return null;
            FoundCamera full = bySource.OrderByDescending(p => (long)p.Width * p.Height).First();
            // The overview is the largest profile smaller than full with 230400 to 921600 pixels
            // inclusive. With 1920×1080 (2073600) and 1280×720 (921600) profiles, full is
            // 1920×1080 and the overview is 1280×720. If no profile fits, OverviewSecret is empty
            // and its size is 0.
            FoundCamera overview = bySource.Where(p => (long)p.Width * p.Height < (long)full.Width * full.Height
                && (long)p.Width * p.Height <= 921600 && (long)p.Width * p.Height >= 230400)
                .OrderByDescending(p => (long)p.Width * p.Height).FirstOrDefault();
            // Keeps one variant per distinct credential-free endpoint, taking the first profile
            // for each endpoint.
            List<StreamVariant> supported = bySource.GroupBy(p => Endpoint(p.Address)).Select(g => g.First())
                .Select(p => new StreamVariant { Secret = Vault.Seal(p.Address), Width = p.Width,
                    Height = p.Height, ProfileToken = p.ProfileToken, MediaEndpoint = p.MediaEndpoint }).ToList();
            return new Pair { Variants = supported, Id = camera.Id,
                OriginalSecret = camera.Secret,
                FullSecret = Vault.Seal(full.Address), OverviewSecret = overview == null ? "" : Vault.Seal(overview.Address),
                FullWidth = full.Width, FullHeight = full.Height,
                OverviewWidth = overview == null ? 0 : overview.Width, OverviewHeight = overview == null ? 0 : overview.Height };
        }

        public static List<Pair> Read(Camera[] cameras)
        {
            var result = new List<Pair>();
            // Several cameras share one NVR. Reading a few ONVIF devices in parallel keeps
            // startup quick without flooding the device or connector with simultaneous sessions.
            Parallel.ForEach(cameras, new ParallelOptions { MaxDegreeOfParallelism = 2 }, camera =>
            {
                try
                {
                    // Splitting into at most two parts keeps a password that contains colons
                    // whole. A missing password becomes an empty string.
                    var uri = new Uri(camera.Url); string[] parts = uri.UserInfo.Split(new[] { ':' }, 2);
                    var username = Uri.UnescapeDataString(parts[0]);
                    var password = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
                    var pair = Choose(camera, Onvif.Profiles(camera.DeviceService, username, password));
                    // The list is shared by the parallel workers, hence the lock. Results arrive
                    // in completion order, not camera order.
                    if (pair != null) lock (result) result.Add(pair);
                }
                catch { }
            });
            return result;
        }
    }
}
