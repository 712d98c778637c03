/*
 * Holds the camera wall's saved model: cameras with their stream variants, the grid of slots, undo
 * entries and general options. All of it is public fields, so XmlSerializer can write and read it.
 * Stream addresses are never stored as plain text: the Url properties are left out of the XML and
 * pass through Vault, which seals text with the Windows Data Protection API. Normalize must run
 * after loading and before saving, because it replaces null lists and clamps the grid size.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace CalsaLor {
    /// <summary>
    /// One alternative stream of a camera; Secret holds the sealed address, and Url unseals it on
    /// every read, so the plain address lives only in memory.
    /// </summary>
    public class StreamVariant {
        public int Width, Height;
        public bool GpuRejected;
        public bool Unavailable;
        public string ProfileToken="", MediaEndpoint="", Secret="";
        [XmlIgnore] public string Url { get { return Vault.Open(Secret); } }
    }
    public class Camera {
        public bool OverviewGpuRejected, OverviewUnavailable;
        public string Id=Guid.NewGuid().ToString(), Name="Kamera", Kind="Netzwerk", DeviceService="", OverviewSecret="", UsbOptions="", SourceId="", PhotoDirectory="", VideoDirectory="", Secret="";
        public int FullWidth, FullHeight, PtzSensitivity=3, CropColumns=1, CropRows=1, CropIndex, Rotation;
        public int OverviewWidth, OverviewHeight;
        public bool AllowCpu;
        public List<StreamVariant> StreamVariants=new List<StreamVariant>();
        /// <summary>
        /// Setting Url seals the value into Secret at once; null is sealed as empty text, so
        /// reading it back gives an empty string.
        /// </summary>
        [XmlIgnore] public string Url { get { return Vault.Open(Secret); } set { Secret=Vault.Seal(value); } }
        [XmlIgnore] public string OverviewUrl { get { return Vault.Open(OverviewSecret); } set { OverviewSecret=Vault.Seal(value); } }
        public override string ToString() { return Name; }
    }
    public class SlotBackup { public int Index; public string CameraId; }
    public class CameraUndo {
        public int CameraIndex=-1;
        public Camera Removed;
        public List<SlotBackup> Slots=new List<SlotBackup>();
    }
    public class Settings {
        public bool SidebarCollapsed;
        public long QualityProfilesCheckedUtcTicks;
        public List<FloatingViewState> FloatingViews=new List<FloatingViewState>();
        public WorkspaceState Workspace=new WorkspaceState();
        public RetentionPolicy Retention=new RetentionPolicy();
        public List<SavedView> Views=new List<SavedView>();
        public string ActiveViewId="";
        public bool AdaptiveQuality=true;
        public int BufferMilliseconds=500;
        public string Language="de";
        public List<CameraUndo> UndoHistory=new List<CameraUndo>();
        public int Columns=6, Rows=3;
        public string Adapter="NVIDIA", MediaDirectory="";
        public bool WorkMode=true, AutomaticUpdates=true;
        public List<Camera> Cameras=new List<Camera>();
        public List<string> Slots=new List<string>();
        /// <summary>
        /// Repairs the object in place, recreating any list that came back null so callers can
        /// iterate without checks, then pads Slots to fit the grid.
        /// </summary>
        public void Normalize() {
            if(FloatingViews==null) FloatingViews=new List<FloatingViewState>();
            if(Workspace==null) Workspace=new WorkspaceState();
            if(Cameras==null) Cameras=new List<Camera>();
            if(Slots==null) Slots=new List<string>();
            foreach(Camera c in Cameras)if(c.StreamVariants==null)c.StreamVariants=new List<StreamVariant>();
            if(UndoHistory==null)UndoHistory=new List<CameraUndo>();
            if(Views==null) Views=new List<SavedView>();
            if(Retention==null) Retention=new RetentionPolicy();
            Retention.Normalize();
            // The buffer is held to 0..1000 ms.
            BufferMilliseconds=Math.Max(0,Math.Min(1000,BufferMilliseconds));
            // Example: Columns=20 and Rows=0 become 12 and 1, so Slots is padded to 12 entries
            // (never fewer than six); surplus slots are never removed.
            Columns=Math.Max(1,Math.Min(12,Columns));
            Rows=Math.Max(1,Math.Min(12,Rows));
            while(Slots.Count<Math.Max(6,Columns*Rows))Slots.Add("");
        }
    }
    /// <summary>
    /// Sealing uses the current Windows user's scope, so text sealed by one account cannot be
    /// opened by another, and Unprotect throws when it tries.
    /// </summary>
    public static class Vault {
        public static string Seal(string s){return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s??""),null,DataProtectionScope.CurrentUser));}
        /// <summary>
        /// Null or empty input returns an empty string without calling Unprotect.
        /// </summary>
        public static string Open(string s){if(String.IsNullOrEmpty(s))return "";return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s),null,DataProtectionScope.CurrentUser));}
    }
}
