/*
 * Deletes the current user's recordings, and photos when the policy includes them, if they are
 * older than the day limit or push the total over the size limit, oldest first.
 * StorageRetention.Run takes the scan from MediaLibrary and keeps only files whose ownership
 * record names the current Windows user. Any file that fails a safety check is counted as
 * protected instead of deleted. With dryRun nothing is deleted, but the report counts the files as
 * if they were.
 */
using System; using System.IO; using System.Linq; using System.Security.Principal; using System.Threading; using System.Threading.Tasks; using System.Collections.Generic;
namespace CalsaLor {
/// <summary>
/// Normalize clamps Days to 0–3650 and MaxGB to 0–100000. A zero in either one turns that criterion
/// off in Run.
/// </summary>
public class RetentionPolicy { public bool Enabled; public int Days=30; public decimal MaxGB=50; public bool IncludePhotos; public void Normalize(){ Days=Math.Max(0,Math.Min(3650,Days));MaxGB=Math.Max(0,Math.Min(100000,MaxGB)); } public RetentionPolicy Copy(){ return new RetentionPolicy{Enabled=Enabled,IncludePhotos=IncludePhotos,Days=Days,MaxGB=MaxGB}; } }
public sealed class RetentionReport { public string Error=""; public int Files,Protected; public long Bytes,RemainingBytes; public bool LimitExceeded; public override string ToString(){ string s=Files+" "+I18n.T("Dateien")+" · "+(Bytes/1048576.0).ToString("0.0")+" MB"; if(Protected>0)s+=" · "+I18n.T("Geschützte Dateien")+": "+Protected; if(LimitExceeded)s+="\n"+I18n.T("Speichergrenze noch überschritten. Geschützte Dateien bleiben erhalten."); return s; } }
public static class StorageRetention {
 /// <summary>
 /// Reaching the 100000-entry scan cap means the list may be incomplete, so nothing is deleted. A
 /// file counts as old only if both its creation time and its last write time are past the limit.
 /// MaxGB 50 gives 53,687,091,200 bytes, and files go until the remainder fits. The root test
 /// appends a separator, so a root of D:\Rec does not match D:\Recordings. The exclusive open
 /// throws while another process holds the file, which marks it protected.
 /// </summary>
 public static RetentionReport Run(string[] roots,Camera[] cameras,RetentionPolicy policy,HashSet<string> active,bool dryRun,DateTime now){ var report=new RetentionReport(); if(!policy.Enabled)return report; var entries=MediaLibrary.Scan(roots,cameras,active,CancellationToken.None,100000); if(entries.Count>=100000){report.Error="Zu viele Dateien für eine sichere vollständige Bereinigung.";return report;} string sid=ProfileMigration.UserSid; var owned=entries.Where(e=>e.Owned&&(policy.IncludePhotos||e.Kind=="Videos")&&MediaLibrary.Ownership(e.Path)?.UserSid==sid).OrderBy(e=>e.CreatedUtc).ToArray(); long remaining=owned.Sum(e=>e.Size),maxBytes=(long)(policy.MaxGB*1073741824m); foreach(var item in owned){ bool old=policy.Days>0&&item.CreatedUtc<now.AddDays(-policy.Days)&&File.GetLastWriteTimeUtc(item.Path)<now.AddDays(-policy.Days); bool over=policy.MaxGB>0&&remaining>maxBytes; if(!(old||over))continue; try{ var info=new FileInfo(item.Path); var o=MediaLibrary.Ownership(item.Path); if(o==null||o.UserSid!=sid||!o.Finalized||item.Recording||(active!=null&&active.Contains(item.Path))||(info.Attributes&(FileAttributes.ReadOnly|FileAttributes.ReparsePoint))!=0||now-info.LastWriteTimeUtc<TimeSpan.FromMinutes(2)||o.FileLength!=info.Length||Math.Abs(o.LastWriteUtcTicks-info.LastWriteTimeUtc.Ticks)>TimeSpan.FromSeconds(2).Ticks){report.Protected++;continue;} string full=Path.GetFullPath(item.Path); if(!roots.Any(r=>full.StartsWith(Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))){report.Protected++;continue;} using(new FileStream(full,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){} if(!dryRun){File.Delete(full);try{File.Delete(full+".pkmedia");}catch{}} report.Files++;report.Bytes+=item.Size;remaining-=item.Size; }catch(IOException){report.Protected++;}catch(UnauthorizedAccessException){report.Protected++;} }
  report.RemainingBytes=remaining;report.LimitExceeded=policy.MaxGB>0&&remaining>maxBytes;return report; }
}
}
