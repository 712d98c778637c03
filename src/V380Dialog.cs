using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

namespace CalsaLor {
 /// <summary>
 /// Only a parseable absolute URL with scheme v380 prefills the fields; anything else keeps the
 /// defaults. User info is split at the first colon only, so an escaped colon inside the password
 /// survives.
 /// </summary>
 public class V380Dialog:Form{TextBox host,id,user,password;Label status;Button check,save;public string StreamUrl;public V380Dialog(string existing=""){Theme.Form(this);Text="V380Pro lokal verbinden";ClientSize=new Size(660,410);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;var table=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=2,RowCount=8};table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));host=new TextBox{Text="192.168.1.89",Dock=DockStyle.Fill};id=new TextBox{Text="12345678",Dock=DockStyle.Fill};user=new TextBox{Text="12345678",Dock=DockStyle.Fill};password=new TextBox{UseSystemPasswordChar=true,Dock=DockStyle.Fill};Uri old;if(Uri.TryCreate(existing,UriKind.Absolute,out old)&&old.Scheme=="v380"){host.Text=old.Host;id.Text=old.AbsolutePath.Trim('/');var parts=old.UserInfo.Split(new[]{':'},2);user.Text=Uri.UnescapeDataString(parts[0]);password.Text=parts.Length>1?Uri.UnescapeDataString(parts[1]):"";}
 var labels=new[]{"Kamera-IP","Geräte-ID","Lokaler Benutzer","Gerätepasswort"};Control[]fields={host,id,user,password};for(int i=0;i<4;i++){table.RowStyles.Add(new RowStyle(SizeType.Absolute,40));table.Controls.Add(new Label{Text=labels[i],AutoSize=true},0,i);table.Controls.Add(fields[i],1,i);}
 status=new Label{Text="Lokaler Gerätezugang, kein Cloudkonto. Leeres Passwort ist möglich.\nDrei Ansichten werden getrennt zuordenbar: oben / Mitte / unten.",Dock=DockStyle.Fill,AutoSize=true};table.Controls.Add(status,0,4);table.SetColumnSpan(status,2);table.RowStyles.Add(new RowStyle(SizeType.Absolute,78));
 // The handler uses save even though save is assigned later; this works because the lambda only
 // runs on a click, after the constructor has finished. Both buttons stay disabled until the probe
 // returns or fails.
 check=Theme.Button("Verbindung prüfen",async(s,e)=>{check.Enabled=false;save.Enabled=false;status.Text="Lokale Anmeldung wird geprüft …";try{var url=GetUrl();status.Text=await System.Threading.Tasks.Task.Run(()=>V380Session.Probe(url));}catch{status.Text="IP, Geräte-ID und Zugang prüfen.";}finally{check.Enabled=true;save.Enabled=true;}});
 save=Theme.Button("Drei Ansichten übernehmen",(s,e)=>{try{StreamUrl=GetUrl();DialogResult=DialogResult.OK;Close();}catch{status.Text="Gültige IP-Adresse und numerische Geräte-ID eingeben.";}});
 table.Controls.Add(check,0,5);table.Controls.Add(save,1,5);Controls.Add(table);}
 /// <summary>
 /// Throws when the host is not an IP address or the ID is not an unsigned integer, and both button
 /// handlers catch this to show their hints. The port is always 8800.
 /// </summary>
 string GetUrl(){uint channel;IPAddress ip;if(!IPAddress.TryParse(host.Text.Trim(),out ip)||!uint.TryParse(id.Text.Trim(),out channel))throw new Exception();return "v380://"+Uri.EscapeDataString(user.Text)+":"+Uri.EscapeDataString(password.Text)+"@"+ip+":8800/"+channel;}
}
}
