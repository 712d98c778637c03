/*
 * Builds a list of photo and video files under a set of folders and ties each one to a camera.
 * Register writes a hidden XML sidecar next to a media file with the camera and creation time, and
 * Ownership reads it back and validates it. Scan walks the folders, reads each file's sidecar
 * through Ownership, and falls back to matching on path text when the sidecar is missing or
 * invalid. Roots supplies the deduplicated folder list that Scan expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace CalsaLor;

public static class MediaLibrary
{
    /// <summary>
    /// Scan lowercases each file's extension before testing these arrays, so the entries must stay
    /// lowercase.
    /// </summary>
    public static readonly string[] PhotoExtensions = [".png", ".jpg", ".jpeg", ".bmp"], VideoExtensions = [".mp4", ".mkv", ".avi", ".mov", ".ts"];
    /// <summary>
    /// Blank camera folders are dropped, and paths are made absolute without a trailing separator
    /// (the "." appended is resolved away) and deduplicated case-insensitively, so "D:\Media" and
    /// "d:\media\" give a single root.
    /// </summary>
    public static string[] Roots(string root, IEnumerable<Camera> cameras) => new[] { root }.Concat(cameras.SelectMany(c => new[] { c.PhotoDirectory, c.VideoDirectory })).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.GetFullPath(Path.Combine(p, "."))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Nothing happens for a missing file or null camera, and every failure is swallowed, so a
    /// media file can end up with no sidecar and no error.
    /// </summary>
    public static void Register(string? file, Camera? camera, string kind, DateTime createdUtc, bool finalized = true)
    {
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) || camera is null) return;
        string? temp = null;
        try
        {
            var info = new FileInfo(file);
            var user = ProfileMigration.UserSid;
            var marker = new MediaOwnership { UserSid = user, Finalized = finalized, FileLength = info.Length, LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks, CameraId = camera.Id, CameraName = camera.Name, Kind = kind, CreatedUtc = createdUtc.ToUniversalTime() };
            var markerPath = file + ".pkmedia";
            // The marker is written to a uniquely named temp file first and then swapped in, so a
            // reader never sees a half-written sidecar.
            temp = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = File.Create(temp)) new XmlSerializer(typeof(MediaOwnership)).Serialize(stream, marker);
            if (File.Exists(markerPath)) File.Replace(temp, markerPath, null);
            else File.Move(temp, markerPath);
            // Clearing temp after the move keeps the finally block from deleting the file that is
            // now the sidecar.
            temp = null;
            File.SetAttributes(markerPath, File.GetAttributes(markerPath) | FileAttributes.Hidden);
        }
        catch { }
        finally { if (temp is not null) try { File.Delete(temp); } catch { } }
    }

    public static MediaOwnership? Ownership(string file)
    {
        try
        {
            var marker = file + ".pkmedia";
            // Sidecars over 8192 bytes are treated as absent.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 8192) return null;
            using var stream = File.OpenRead(marker);
            using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var result = (MediaOwnership?)new XmlSerializer(typeof(MediaOwnership)).Deserialize(reader);
            // Only version 1, a kind of "Fotos" or "Videos", and a CameraId that parses as a Guid
            // are accepted; anything else returns null.
            return result is { Version: 1 } && result.Kind is "Fotos" or "Videos" && Guid.TryParse(result.CameraId, out _) ? result : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Folders are walked depth-first from a stack, and the walk stops once limit entries are
    /// collected.
    /// </summary>
    public static List<MediaEntry> Scan(string[] roots, Camera[] cameras, HashSet<string>? active, CancellationToken cancellation, int limit = 20000)
    {
        var result = new List<MediaEntry>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>(roots);
        while (stack.Count > 0 && result.Count < limit)
        {
            cancellation.ThrowIfCancellationRequested();
            // A folder reached twice, even in different casing, is processed once.
            var directory = stack.Pop(); if (!visited.Add(Path.GetFullPath(directory))) continue;
            try
            {
                var parent = new DirectoryInfo(directory);
                // Reparse points are never followed, which keeps links from causing loops.
                if (!parent.Exists || (parent.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                foreach (var child in parent.EnumerateDirectories()) if ((child.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(child.FullName);
                foreach (var file in parent.EnumerateFiles())
                {
                    cancellation.ThrowIfCancellationRequested();
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    var extension = file.Extension.ToLowerInvariant();
                    var photo = PhotoExtensions.Contains(extension);
                    if (!photo && !VideoExtensions.Contains(extension)) continue;
                    var marker = Ownership(file.FullName);
                    // Without a sidecar, the first camera matches whose Id prefix appears after an
                    // underscore in the path, or whose folder holds the file's directory, compared
                    // with a separator so a folder Tor does not take files from Tor2. For
                    // example, Id "abcdef12-…" matches "clip_abcdef12.mp4".
                    var camera = marker is not null ? cameras.FirstOrDefault(c => c.Id == marker.CameraId) : cameras.FirstOrDefault(c => file.FullName.IndexOf("_" + c.Id.Substring(0, Math.Min(8, c.Id.Length)), StringComparison.OrdinalIgnoreCase) >= 0 || (!string.IsNullOrEmpty(c.PhotoDirectory) && (file.DirectoryName + Path.DirectorySeparatorChar).StartsWith(c.PhotoDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(c.VideoDirectory) && (file.DirectoryName + Path.DirectorySeparatorChar).StartsWith(c.VideoDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
                    // The name of a camera that is no longer listed still comes from the sidecar,
                    // and "Nicht zugeordnet" is used only when no camera and no sidecar is found.
                    result.Add(new MediaEntry { Path = file.FullName, Kind = photo ? "Fotos" : "Videos", Size = file.Length, CreatedUtc = marker?.CreatedUtc ?? file.LastWriteTimeUtc, CameraId = marker?.CameraId ?? camera?.Id ?? "", CameraName = camera is not null ? camera.Name : marker is null ? "Nicht zugeordnet" : marker.CameraName, Owned = marker is not null, Recording = active?.Contains(file.FullName) == true });
                    if (result.Count >= limit) break;
                }
            }
            catch (UnauthorizedAccessException) { } catch (IOException) { }
        }
        // Sorting runs after the limit cut, so with the limit reached, the results are the newest
        // of the files found first, not of all files.
        return result.OrderByDescending(f => f.CreatedUtc).ToList();
    }
}
