/*
 * Keeps a camera-wall setup's camera list and grid slots consistent. Deduplicate folds repeated
 * network entries into the first of each group. ActivateAll runs it, then sizes the grid and gives
 * each active camera one slot. MergePrepared copies stream fields from a prepared setup onto
 * matching entries and then calls ActivateAll. Prepare loads the stored settings, queries
 * discovered ONVIF devices for stream profiles, adds new USB devices, fills empty slots, saves,
 * and writes one report line per event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace CalsaLor
{
static class Maintenance
{
    /// <summary>
    /// Missing or relative URLs give an empty host, so such entries share the same host part in the
    /// keys below.
    /// </summary>
    static string Host(Camera c) => Uri.TryCreate(c.Url, UriKind.Absolute, out var u) ? u.Host : "";
    static string UserInfo(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.UserInfo : "";
    public static void Deduplicate(Settings s)
    {
        // USB entries and entries without a URL are never grouped, so they are never removed here.
        // The crop fields are part of the key, so tiles cut from one stream stay separate.
        var groups = s.Cameras.Where(c=>c.Kind!="USB" && c.Url!="").GroupBy(c=>Host(c)+"|"+c.Name+"|"+c.SourceId+"|"+c.CropColumns+"|"+c.CropRows+"|"+c.CropIndex).ToList();
        foreach(var g in groups)
        {
            var keep = g.First();
            foreach(var duplicate in g.Skip(1).ToList())
            {
                // Slots that point at the duplicate are redirected to the kept entry before it is
                // removed, so no slot keeps an id with no camera.
                for(int i=0;i<s.Slots.Count;i++) if(s.Slots[i]==duplicate.Id) s.Slots[i]=keep.Id;
                s.Cameras.Remove(duplicate);
            }
        }
    }
    public static void ActivateAll(Settings s)
    {
        Deduplicate(s);
        var active = s.Cameras.Where(c=>(c.Url!="" || c.Name.StartsWith("Halle Eingang"))&&!c.Name.Contains("Virtual")&&!c.Name.Equals("Logi Capture")).ToList();
        s.Columns=Math.Max(1,Math.Min(12,s.Columns));
        // Columns are held to 1..12 and rows only ever grow; for example, 10 active cameras in 4
        // columns need at least ceiling(2.5) = 3 rows.
        s.Rows=Math.Max(s.Rows,(int)Math.Ceiling(active.Count/(double)s.Columns));
        s.Normalize();
        var used=new HashSet<string>();
        // A slot is cleared if it holds an inactive id or repeats an id already seen, so each
        // active camera keeps only its first slot.
        for(int i=0;i<s.Slots.Count;i++) if(s.Slots[i]!="" && (!active.Any(c=>c.Id==s.Slots[i])||!used.Add(s.Slots[i]))) s.Slots[i]="";
        foreach(var c in active) if(!used.Contains(c.Id))
        {
            // A camera not yet placed takes the first empty slot, or is appended when none is
            // left.
            int free=s.Slots.FindIndex(id=>id==""); if(free<0) s.Slots.Add(c.Id); else s.Slots[free]=c.Id; used.Add(c.Id);
        }
        s.Normalize();
    }
    public static void MergePrepared(Settings current,Settings prepared)
    {
        foreach(var desired in prepared.Cameras)
        {
            if(desired.Kind=="V380")continue; if(desired.Url=="")continue;
            // Only uncropped current entries can match. USB entries match on the exact URL; others
            // match on host and name, and an empty SourceId on either side matches any source.
            var matches=current.Cameras.Where(c=>c.Kind!="V380" && c.CropColumns==1 && c.CropRows==1 && (desired.Kind=="USB"?(c.Kind=="USB"&&c.Url==desired.Url):(c.Kind!="USB" && Host(c)==Host(desired) && c.Name==desired.Name && (c.SourceId==""||desired.SourceId==""||c.SourceId==desired.SourceId)))).ToList();
            if(matches.Count==0){current.Cameras.Add(desired);continue;}
            // The first match takes the prepared credentials and stream fields but keeps its own
            // Url, Name and Id; any further matches are folded into it.
            var keep=matches[0]; keep.Secret=desired.Secret; keep.DeviceService=desired.DeviceService; keep.SourceId=desired.SourceId; keep.Kind=desired.Kind; keep.UsbOptions=desired.UsbOptions;
            foreach(var duplicate in matches.Skip(1))
            {
                for(int i=0;i<current.Slots.Count;i++) if(current.Slots[i]==duplicate.Id) current.Slots[i]=keep.Id;
                current.Cameras.Remove(duplicate);
            }
        }
        ActivateAll(current);
    }
    public static void Prepare(string report)
    {
        var lines=new List<string>();
        try
        {
            var s=Store.Load(); Deduplicate(s);
            // Hosts containing ':' are skipped, and only the first service per host is used.
            var onvifServices=Discovery.Onvif().Where(f=>!new Uri(f.Address).Host.Contains(":")).GroupBy(f=>new Uri(f.Address).Host).Select(g=>g.First()).ToList();
            // A snapshot taken before new entries are added, so credential fallbacks only come
            // from cameras that were already stored.
            var old=s.Cameras.ToList();
            foreach(var found in onvifServices)
            {
                string host=new Uri(found.Address).Host;
                var existing=s.Cameras.FirstOrDefault(c=>c.Kind!="USB"&&c.Kind!="V380"&&Host(c)==host);
                string user="",pass="";
                var source=existing??old.FirstOrDefault(c=>c.Kind!="USB"&&c.Kind!="V380"&&c.Url!=""&&c.DeviceService!=""&&Uri.TryCreate(c.DeviceService,UriKind.Absolute,out var d)&&d.Port==new Uri(found.Address).Port&&UserInfo(c.Url)!="")??old.FirstOrDefault(c=>c.Kind!="USB"&&c.Kind!="V380"&&c.Url!=""&&UserInfo(c.Url)!="");
                // The user info is split at the first colon only, so a password can itself contain
                // colons.
                if(source!=null){var p=new Uri(source.Url).UserInfo.Split(new[]{':'},2);user=Uri.UnescapeDataString(p[0]);pass=p.Length>1?Uri.UnescapeDataString(p[1]):"";}
                try
                {
                    List<FoundCamera> profiles;
                    // Tries anonymous access first. The retry with credentials happens only when a
                    // user name was found; otherwise the failure goes to the catch below.
                    try{profiles=Onvif.Profiles(found.Address,"","");}catch{if(user=="")throw;profiles=Onvif.Profiles(found.Address,user,pass);}
                    int n=0;
                    foreach(var grp in profiles.GroupBy(p=>p.Source))
                    {
                        // For each video source, the profile with the most pixels wins; the long
                        // cast keeps Width*Height from overflowing.
                        var best=grp.OrderByDescending(p=>(long)p.Width*p.Height).First(); n++;
                        // The first channel falls back to the host's existing entry, so that entry
                        // is updated rather than duplicated.
                        var c=s.Cameras.FirstOrDefault(x=>x.Kind!="V380"&&Host(x)==host&&x.SourceId==best.Source) ?? (n==1?existing:null);
                        if(c==null){c=new Camera{Name="Kamera "+host+(n>1?" · Kanal "+n:""),Kind="ONVIF"};s.Cameras.Add(c);}
                        c.DeviceService=found.Address;c.SourceId=best.Source;c.Url=best.Address;
                        lines.Add(host+" | Kanal "+n+" | "+best.Name+" | "+(existing==null?"added":"main profile selected"));
                    }
                }
                catch{if(existing==null&&!s.Cameras.Any(c=>c.DeviceService==found.Address)){var c=new Camera{Name="Kamera "+host+" · Zugang erforderlich",Kind="ONVIF",DeviceService=found.Address};c.Url="";s.Cameras.Add(c);} lines.Add(host+" | ONVIF profiles unavailable; "+(existing==null?"added, credentials required":"existing stream retained"));}
            }
            foreach(var found in Discovery.Usb())
            {
                if(!s.Cameras.Any(c=>c.Url==found.Address)){var c=new Camera{Name=found.Name,Kind="USB"};c.Url=found.Address;s.Cameras.Add(c);lines.Add("USB | "+found.Name+" | added to library");}
            }
            // Unlike ActivateAll, this only fills existing empty slots and stops when none remain;
            // the grid is never enlarged.
            foreach(var c in s.Cameras.Where(c=>c.Url!=""&&c.Kind!="USB"&&!s.Slots.Contains(c.Id))){int i=s.Slots.FindIndex(id=>id=="");if(i<0)break;s.Slots[i]=c.Id;}
            Store.Save(s);lines.Add("TOTAL CAMERA ENTRIES: "+s.Cameras.Count);
        }
        catch(Exception ex){lines.Add("ERROR: "+ex.GetType().Name);}
        // The report is written even after an error, in which case it ends with the exception type
        // name.
        File.WriteAllLines(report,lines,Encoding.UTF8);
    }
}
}
