/*
 * Persists Settings as XML in Store.Folder and appends per-camera diagnostic logs to a subfolder
 * of it. Saving normalizes first and swaps files so an older copy survives, while logging masks
 * addresses and credentials and swallows every error.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace CalsaLor {
    public static class Store {
        public static string Folder=ProfileMigration.CanonicalFolder;
        public static string FilePath { get { return Path.Combine(Folder,"settings.xml"); } }
        /// <summary>
        /// A missing file gives default settings; an existing one is deserialized and normalized,
        /// so callers always get filled lists and clamped grid values.
        /// </summary>
        public static Settings Load() {
            if(!File.Exists(FilePath))return new Settings();
            using(FileStream f=File.OpenRead(FilePath)){Settings r=(Settings)new XmlSerializer(typeof(Settings)).Deserialize(f); r.Normalize();return r;}
        }
        /// <summary>
        /// Writes to a temporary file, then swaps it in and keeps the previous settings as
        /// settings.xml.bak, so an interrupted write leaves the old file intact.
        /// </summary>
        public static void Save(Settings s){
            s.Normalize(); Directory.CreateDirectory(Folder); string temp=FilePath+".tmp";
            using(FileStream f=File.Create(temp)){new XmlSerializer(typeof(Settings)).Serialize(f,s);}
            // File.Replace needs an existing target, so the first save moves the file instead.
            if(File.Exists(FilePath))File.Replace(temp,FilePath,FilePath+".bak"); else File.Move(temp,FilePath);
        }
    }
    public static class StreamDiagnostics {
        public static void Write(Camera camera,string stage,string details){
            try{
                string folder=Path.Combine(Store.Folder,"diagnostics"); Directory.CreateDirectory(folder);
                // Example: Id "cam/1 a" becomes "cam_1_a"; names longer than 80 characters are
                // cut.
                string safe=Regex.Replace(camera.Id??"unknown","[^a-zA-Z0-9_-]","_"); if(safe.Length>80)safe=safe.Substring(0,80);
                string path=Path.Combine(folder,safe+".log");
                string entry=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+camera.Name+" "+stage+"\n"+details+"\n";
                // Addresses are masked first, then every password or authorization line keeps only
                // its key.
                entry=Regex.Replace(entry,@"(?i)(?:rtsp|rtsps|https?|v380|av)://[^\s]+","[camera]");
                entry=Regex.Replace(entry,@"(?im)(password|authorization)\s*[:=][^\r\n]+","$1=[redacted]");
                string old=File.Exists(path)?File.ReadAllText(path):"";
                // Keeps the newest 24000 characters of the log and the last 8000 of the entry, so
                // a file stays under about 32000 characters.
                if(old.Length>24000)old=old.Substring(old.Length-24000);
                if(entry.Length>8000)entry=entry.Substring(entry.Length-8000);
                File.WriteAllText(path,old+entry,Encoding.UTF8);
            }catch{}
        }
    }
}
