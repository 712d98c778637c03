/*
 * Builds per-camera storage folders and unique file names, crops and rotates snapshots to a
 * camera's configured grid cell, and writes a rotation matrix into an MP4's track headers. The MP4
 * patch walks boxes recursively into moov and trak and overwrites each tkhd matrix in place,
 * without changing the file's length.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace CalsaLor {
 public static class MediaFiles {
  /// <summary>
  /// Replaces invalid file-name characters with underscores, trims, drops trailing dots and caps
  /// the result at 70 characters; an empty result becomes Kamera.
  /// </summary>
  static string SafeName(string value){var safe=new string((value??"").Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray()).Trim().TrimEnd('.');if(safe.Length>70)safe=safe.Substring(0,70).TrimEnd('.');return safe.Length==0?"Kamera":safe;}
  /// <summary>
  /// A custom directory for the kind wins. 'Fotos' selects the photo directory and any other kind
  /// the video one. Otherwise, for example, name Hof and ID abc123456789 give
  /// root/Hof_abc12345/kind.
  /// </summary>
  public static string FolderFor(string root,Camera camera,string kind){var custom=kind=="Fotos"?camera.PhotoDirectory:camera.VideoDirectory;if(!string.IsNullOrWhiteSpace(custom))return custom;return Path.Combine(root,SafeName(camera.Name)+"_"+SafeName(camera.Id).Substring(0,Math.Min(8,SafeName(camera.Id).Length)),kind);}
  /// <summary>
  /// Adds a day subfolder and creates it. The millisecond timestamp plus five GUID hex digits keeps
  /// names apart when two captures fall in the same millisecond.
  /// </summary>
  public static string PathFor(string root,Camera camera,string kind,string extension){var name=new string(camera.Name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray());if(name.Length>80)name=name.Substring(0,80);var folder=Path.Combine(FolderFor(root,camera,kind),DateTime.Now.ToString("yyyy-MM-dd"));Directory.CreateDirectory(folder);return Path.Combine(folder,name+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N").Substring(0,5)+extension);}
  /// <summary>
  /// Opens a file or folder as the desktop's shell does. Mono's shell start finds xdg-open but then
  /// gives up without running it, so off Windows xdg-open is started directly.
  /// </summary>
  public static void Open(string path){Process.Start(Environment.OSVersion.Platform==PlatformID.Win32NT?new ProcessStartInfo(path){UseShellExecute=true}:new ProcessStartInfo("xdg-open","\""+path+"\""){UseShellExecute=false});}
  /// <summary>
  /// Cell bounds multiply before dividing so the cells tile without gaps: width 1000 with 3 columns
  /// gives 0–333, 333–666 and 666–1000. The index is clamped into the grid and the rotation
  /// normalized, so -90 becomes 270; other angles leave the crop unrotated.
  /// </summary>
  public static Bitmap Transform(Bitmap source,Camera camera,Player player){if(!player.RenderApiOutput)return(Bitmap)source.Clone();int columns=Math.Max(1,camera.CropColumns),rows=Math.Max(1,camera.CropRows),index=Math.Max(0,Math.Min(columns*rows-1,camera.CropIndex));int x=(index%columns)*source.Width/columns,y=(index/columns)*source.Height/rows;int right=((index%columns)+1)*source.Width/columns,bottom=((index/columns)+1)*source.Height/rows;var output=source.Clone(new Rectangle(x,y,right-x,bottom-y),PixelFormat.Format32bppArgb);int angle=((camera.Rotation%360)+360)%360;if(angle==90)output.RotateFlip(RotateFlipType.Rotate90FlipNone);else if(angle==180)output.RotateFlip(RotateFlipType.Rotate180FlipNone);else if(angle==270)output.RotateFlip(RotateFlipType.Rotate270FlipNone);return output;}
  /// <summary>
  /// Degrees other than 90, 180 or 270 write the identity matrix.
  /// </summary>
  public static void SetMovieRotation(string path,int degrees){if(degrees==0||!File.Exists(path)||!path.EndsWith(".mp4",StringComparison.OrdinalIgnoreCase))return;using(var file=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read))PatchBoxes(file,0,file.Length,degrees,0);}
  static uint Big32(Stream stream){var data=new byte[4];if(stream.Read(data,0,4)!=4)throw new EndOfStreamException();return ((uint)data[0]<<24)|((uint)data[1]<<16)|((uint)data[2]<<8)|data[3];}
  static void WriteBig(Stream stream,int value){uint number=(uint)value;stream.WriteByte((byte)(number>>24));stream.WriteByte((byte)(number>>16));stream.WriteByte((byte)(number>>8));stream.WriteByte((byte)number);}
  /// <summary>
  /// A size of 1 means a 64-bit size and a 16-byte header follow; 0 means the box runs to the end
  /// of its parent. A size outside the parent stops the scan. The matrix sits 40 bytes into a
  /// version-0 tkhd and 52 into version 1, as nine 32-bit values in 16.16 fixed point, with the
  /// last one in 2.30.
  /// </summary>
  static void PatchBoxes(FileStream file,long begin,long end,int degrees,int depth){if(depth>4)return;for(long position=begin;position+8<=end;){file.Position=position;long size=Big32(file);var typeBytes=new byte[4];file.Read(typeBytes,0,4);string type=System.Text.Encoding.ASCII.GetString(typeBytes);int header=8;if(size==1){size=((long)Big32(file)<<32)|Big32(file);header=16;}if(size==0)size=end-position;if(size<header||size>end-position)return;if(type=="moov"||type=="trak")PatchBoxes(file,position+header,position+size,degrees,depth+1);else if(type=="tkhd"){file.Position=position+header;int version=file.ReadByte();long matrix=position+header+(version==1?52:40);if(matrix+36<=position+size){const int unit=0x00010000,twoIn30=0x40000000;int[] values={unit,0,0,0,unit,0,0,0,twoIn30};if(degrees==90)values=new[]{0,unit,0,-unit,0,0,0,0,twoIn30};else if(degrees==180)values=new[]{-unit,0,0,0,-unit,0,0,0,twoIn30};else if(degrees==270)values=new[]{0,-unit,0,unit,0,0,0,0,twoIn30};file.Position=matrix;foreach(int value in values)WriteBig(file,value);}}
   position+=size;}}
 }
}
