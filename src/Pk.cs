/*
 * Supplies the branding, update and themed-control pieces of a camera-wall desktop app. TalneVik
 * renders the embedded logo into a raw pixel file cached per width. PkUpdates fetches a signed
 * update feed, verifies it, downloads and hash-checks the installer, and records it in a shared
 * pending path that Install later starts, so Check must succeed before Install. PkCheckBox and
 * PkArrow are owner-drawn dark controls.
 */
using System;using System.Drawing;using System.Drawing.Imaging;using System.IO;using System.Net;using System.Reflection;using System.Net.Http;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Diagnostics;using System.Runtime.InteropServices;using System.Threading;using System.Threading.Tasks;using System.Windows.Forms;using System.Collections.Generic;using System.Drawing.Drawing2D;
namespace CalsaLor{public static class TalneVik{public static Bitmap Logo(){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("PKLogo.png"))using(Image i=Image.FromStream(s))return new Bitmap(i);}
/// <summary>
/// The height keeps the logo's aspect ratio and is set before the cache check, so callers always
/// get it; a 400x100 logo at width 200 gives 50. The file is premultiplied BGRA with no header, so
/// a reader needs width and height. Rows are copied one at a time because Stride can exceed width*4
/// with padding. The logo is drawn twice: first as a black copy at half opacity, offset 2 px as a
/// shadow, then in colour at 0.65 opacity on top.
/// </summary>
public static string Watermark(int width,out int height){using(Bitmap logo=Logo()){height=Math.Max(1,width*logo.Height/logo.Width);string folder=Path.Combine(Store.Folder,"watermarks");Directory.CreateDirectory(folder);string file=Path.Combine(folder,"pk-v3-"+width+".bgra");if(File.Exists(file))return file;using(Bitmap b=new Bitmap(width,height,PixelFormat.Format32bppPArgb)){using(Graphics graphics=Graphics.FromImage(b))using(ImageAttributes attributes=new ImageAttributes()){graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;ColorMatrix shadow=new ColorMatrix();shadow.Matrix00=0;shadow.Matrix11=0;shadow.Matrix22=0;shadow.Matrix33=.5f;attributes.SetColorMatrix(shadow);graphics.DrawImage(logo,new Rectangle(2,2,width-2,height-2),0,0,logo.Width,logo.Height,GraphicsUnit.Pixel,attributes);ColorMatrix main=new ColorMatrix();main.Matrix33=.65f;attributes.SetColorMatrix(main);graphics.DrawImage(logo,new Rectangle(0,0,width,height),0,0,logo.Width,logo.Height,GraphicsUnit.Pixel,attributes);}BitmapData bitmap=b.LockBits(new Rectangle(0,0,width,height),ImageLockMode.ReadOnly,PixelFormat.Format32bppPArgb);try{byte[]mask=new byte[width*height*4];for(int row=0;row<height;row++)Marshal.Copy(IntPtr.Add(bitmap.Scan0,row*bitmap.Stride),mask,row*width*4,width*4);File.WriteAllBytes(file,mask);}finally{b.UnlockBits(bitmap);}}return file;}}
}
public static class PkUpdates{public static string Message="";static string pending=null;
/// <summary>
/// Any failed check throws InvalidDataException, so only fully validated data is returned. A
/// 384-byte signature matches a 3072-bit RSA key, and the payload is capped at 8 KB before parsing.
/// After the signature check, the fields are checked: version must be three groups of up to four
/// digits, the hash must be 64 lowercase hex characters, and the size must be 2 bytes to 512 MiB.
/// The URL must be plain https on the fixed host and port, and its path must embed that exact
/// version, so "2.3.0" needs a path ending "-Setup-2.3.0-x64.exe". published_at may be at most one
/// day ahead of now.
/// </summary>
public static Dictionary<string,object> Verify(Dictionary<string,object>envelope){if(Json.String(envelope,"algorithm")!="RSA-SHA256"||Json.String(envelope,"key_id")!="selderia-license-2026-01")throw new InvalidDataException();byte[]payload=Convert.FromBase64String(Json.String(envelope,"payload_base64"));byte[]signature=Convert.FromBase64String(Json.String(envelope,"signature"));if(payload.Length>8192||signature.Length!=384)throw new InvalidDataException();using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString("<RSAKeyValue><Modulus>scuhwc1Ntz24QxmHhuT25txyxncmkWxBg5aTApAgH4VI/O6ueEjKfbkc3Cvdjw4G4hqHOqD/OXbU6Rzsdh1k0UiwK0SazngHK2CSwQeav5ZdCDcwnR84gg1riv60rQQfAZz/HF7PWG4n+1wsQCnosmqU9tKPgBXTmYQKdvI3AIoFVkV/6B/QVIgTMBVEgockJrHG8XlQySf/dgA11PsUBJ88NP3uRqVnOaYEOCqzMh+zn+QN+RJNY904bt4WZJ5S5WGCh0ZyV9iH/BqNUXeoCMOQkNHqX7CJZnMAz5PpBOrvFhXRVuvDRpn9tHepOV9QvbbMiTPTO/GtRWMngeDlrWCsNy+eiZHgoxueACvGjGDtFDYrtakQ7+YxpytzPHDf0wRc4xg1BErHCd8XDdt2Pse+jUWQUmJBAXfS0BE3FQDukjAYrYKpl2z0af+nVRHaNdi9b9tuHYypz6eWu+gk1BId4RQuFjDUaL5cGrH0c8TxgTi1zpLbov/Y54TBL39/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException();}Dictionary<string,object>data=Json.Read(Encoding.UTF8.GetString(payload));string version=Json.String(data,"version");Version parsedVersion;Uri download;if(Json.String(data,"kind")!="application_update"||Json.String(data,"product_slug")!="camera-wall"||!(Regex.IsMatch(version??"","^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$")&&Version.TryParse(version,out parsedVersion))||!Regex.IsMatch(Json.String(data,"sha256")??"","^[a-f0-9]{64}$")||Json.Number(data,"size_bytes")<2||Json.Number(data,"size_bytes")>536870912L||!Uri.TryCreate(Json.String(data,"download_url"),UriKind.Absolute,out download)||download.Scheme!="https"||download.Host!="licenses.selderia.com"||download.Port!=443||download.UserInfo!=""||download.Query!=""||download.Fragment!=""||download.AbsolutePath!="/downloads/camera-wall/PK-Camera-Wall-Setup-"+version+"-x64.exe"||Json.Number(data,"published_at")<1700000000L||Json.Number(data,"published_at")>LicenseClient.UnixNow()+86400L)throw new InvalidDataException();return data;}
/// <summary>
/// The size comparison is a cheap check before hashing. BitConverter yields "AB-CD-…", so dashes
/// are removed and the text is lowercased to match the lowercase hex that Verify required.
/// </summary>
public static bool CheckFile(string path,Dictionary<string,object>data){if(!File.Exists(path)||new FileInfo(path).Length!=Json.Number(data,"size_bytes"))return false;using(FileStream stream=File.OpenRead(path))using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()==Json.String(data,"sha256");}
public static async Task<bool>Check(string profile,Action<string>report){try{ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;using(HttpClientHandler handler=new HttpClientHandler(){AllowAutoRedirect=false})using(HttpClient http=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(10)}){string encoded;using(CancellationTokenSource timeout=new CancellationTokenSource(7000))using(HttpResponseMessage resp=await http.GetAsync("https://licenses.selderia.com/api/v1/products/camera-wall/updates/latest",HttpCompletionOption.ResponseHeadersRead,timeout.Token)){resp.EnsureSuccessStatusCode();using(Stream stream=await resp.Content.ReadAsStreamAsync()){byte[]bytes=new byte[16385];int length=0,read;while((read=await stream.ReadAsync(bytes,length,bytes.Length-length,timeout.Token))>0){length+=read;if(length==bytes.Length)throw new IOException();}encoded=Encoding.UTF8.GetString(bytes,0,length);}}Dictionary<string,object>status=Json.Read(encoded);if(status.TryGetValue("available",out object available)&&available is bool&&!(bool)available){Message="Noch kein neueres Update verfügbar.";return false;}Dictionary<string,object>d=Verify(status);if(new Version(Json.String(d,"version"))<=new Version("2.2.3")){Message="PK Camera Wall 2.2.3 ist aktuell.";return false;}string programDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","CalsaLor");if(!string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\'),programDir,StringComparison.OrdinalIgnoreCase)&&!string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\'),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SeldeRia","PK Camera Wall"),StringComparison.OrdinalIgnoreCase)){Message="Updates stehen in der installierten Version zur Verfügung.";return false;}string dir=Path.Combine(profile,"updates");Directory.CreateDirectory(dir);string final=Path.Combine(dir,Path.GetFileName(new Uri(Json.String(d,"download_url")).AbsolutePath));if(!CheckFile(final,d)){string part=final+".part";try{using(HttpResponseMessage installer=await http.GetAsync(Json.String(d,"download_url"),HttpCompletionOption.ResponseHeadersRead)){installer.EnsureSuccessStatusCode();using(Stream source=await installer.Content.ReadAsStreamAsync())using(FileStream target=File.Create(part)){byte[]chunk=new byte[131072];long total=0,expected=Json.Number(d,"size_bytes");for(;;){int read;using(CancellationTokenSource transferTimeout=new CancellationTokenSource(30000))read=await source.ReadAsync(chunk,0,chunk.Length,transferTimeout.Token);if(read==0)break;total+=read;if(total>expected)throw new IOException();await target.WriteAsync(chunk,0,read);report("PK-Update wird geladen: "+(total*100/expected)+" %");}}}if(!CheckFile(part,d))throw new IOException();if(File.Exists(final))File.Delete(final);File.Move(part,final);}finally{if(File.Exists(part))File.Delete(part);}}pending=final;Message="Geprüftes Update bereit.";return true;}}catch{Message="Updateprüfung derzeit nicht möglich. Die Kameraansicht läuft weiter.";return false;}}

/// <summary>
/// Throws unless Check has stored a verified installer. The installer is started directly, without
/// the shell, and receives "--update" plus this process's id.
/// </summary>
public static void Install(){if(pending==null)throw new InvalidOperationException();Process.Start(new ProcessStartInfo(pending,"--update "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});}
}
/// <summary>
/// User painting with double buffering replaces the native look, and a check change forces a
/// repaint.
/// </summary>
public sealed class PkCheckBox:CheckBox{public PkCheckBox(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);CheckedChanged+=(s,e)=>Invalidate();}
/// <summary>
/// The width adds room for the 15 px box and the 24 px text offset, and the height is at least 25;
/// a text size of 60x15 gives 89x25.
/// </summary>
public override Size GetPreferredSize(Size proposed){Size text=TextRenderer.MeasureText(Text,Font);return new Size(text.Width+29,Math.Max(25,text.Height+6));}
/// <summary>
/// The box is centred vertically, so a height of 25 gives y=5. It is filled red when checked and
/// dark grey otherwise, with a white tick drawn inside. The text starts at x=24 and turns grey when
/// the control is disabled. The focus rectangle covers the whole client area.
/// </summary>
protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(BackColor);int y=(Height-15)/2;Rectangle box=new Rectangle(1,y,15,15);using(SolidBrush fill=new SolidBrush(Checked?Theme.Accent:Color.FromArgb(45,45,49)))e.Graphics.FillRectangle(fill,box);using(Pen pen=new Pen(Color.FromArgb(95,95,102)))e.Graphics.DrawRectangle(pen,box);if(Checked)using(Pen mark=new Pen(Color.White,2))e.Graphics.DrawLines(mark,new[]{new Point(4,y+7),new Point(7,y+10),new Point(13,y+4)});TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(24,0,Width-24,Height),Enabled?ForeColor:Color.Gray,TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter);if(Focused)ControlPaint.DrawFocusRectangle(e.Graphics,ClientRectangle);}}
/// <summary>
/// The button is flat, borderless and skipped by Tab. Up picks the direction of the painted
/// triangle.
/// </summary>
public sealed class PkArrow:Button{public bool Up;public PkArrow(){Text="";FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;BackColor=Color.FromArgb(58,58,63);TabStop=false;}
/// <summary>
/// The triangle is 6 px wide and 4 px tall around the centre, pointing up or down depending on Up;
/// the button's text is never drawn.
/// </summary>
protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(BackColor);float x=Width/2f,y=Height/2f;using(SolidBrush brush=new SolidBrush(Color.White))e.Graphics.FillPolygon(brush,Up?new[]{new PointF(x-3,y+2),new PointF(x+3,y+2),new PointF(x,y-2)}:new[]{new PointF(x-3,y-2),new PointF(x+3,y-2),new PointF(x,y+2)});}}
}
