/*
 * Drives network cameras through ONVIF SOAP calls, all of which go through Soap: it wraps a body
 * in a SOAP 1.2 envelope, adds a WS-Security digest header when a user name is given, posts it and
 * returns the parsed reply. Profiles and DetectPtz first ask the device service for capabilities,
 * then reach the media and PTZ services at the addresses it reports. DetectPtz yields a
 * PtzConnection that the move, stop and preset calls reuse, so it must run first.
 * RequestFirstFrame matches a stream address to a profile, either from the camera's stored
 * variants or from a fresh Profiles call, and then asks for a synchronization point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace CalsaLor {
 public static class Onvif {
  const string PtzNamespace="http://www.onvif.org/ver20/ptz/wsdl/";
  /// <summary>
  /// Null becomes an empty string, and the five XML special characters become entities, so values
  /// can be pasted into element text.
  /// </summary>
  static string Escape(string v){return System.Security.SecurityElement.Escape(v??"");}
  static XmlDocument Soap(string endpoint,string action,string body,string user,string password){
   var header="";if(!string.IsNullOrEmpty(user)){
    // A fresh random nonce per request means every digest differs, even for identical calls.
    var nonce=new byte[20];using(var random=System.Security.Cryptography.RandomNumberGenerator.Create())random.GetBytes(nonce);
    var created=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",System.Globalization.CultureInfo.InvariantCulture);
    // This is the UsernameToken PasswordDigest: Base64(SHA1(nonce bytes + UTF-8 of created +
    // password)), with the raw nonce sent beside it in Base64.
    string digest;using(var sha1=System.Security.Cryptography.SHA1.Create())digest=System.Convert.ToBase64String(sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(created+password)).ToArray()));
    header="<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"><wsse:UsernameToken><wsse:Username>"+Escape(user)+"</wsse:Username><wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">"+digest+"</wsse:Password><wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">"+System.Convert.ToBase64String(nonce)+"</wsse:Nonce><wsu:Created>"+created+"</wsu:Created></wsse:UsernameToken></wsse:Security>";}
   var envelope="<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\" xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:tptz=\"http://www.onvif.org/ver20/ptz/wsdl\"><s:Header>"+header+"</s:Header><s:Body>"+body+"</s:Body></s:Envelope>";
   // HTTP credentials are set as well as the SOAP header, so a camera that demands HTTP
   // authentication also gets an answer. Both timeouts are 7000 ms, and a timeout surfaces as a
   // WebException to the caller.
   var request=(HttpWebRequest)WebRequest.Create(endpoint);request.Proxy=null;request.Method="POST";request.ContentType="application/soap+xml; charset=utf-8; action=\""+action+"\"";request.Timeout=7000;request.ReadWriteTimeout=7000;request.Credentials=new NetworkCredential(user,password);var bytes=Encoding.UTF8.GetBytes(envelope);request.ContentLength=bytes.Length;using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
   // With XmlResolver set to null, DTD or entity references in the reply are not fetched. A Fault
   // element anywhere in the reply becomes one generic exception, so the fault's own text is lost.
   using(var response=request.GetResponse())using(var stream=response.GetResponseStream()){var xml=new XmlDocument();xml.XmlResolver=null;xml.Load(stream);if(xml.SelectSingleNode("//*[local-name()='Fault']")!=null)throw new Exception("ONVIF-Anfrage abgelehnt. Zugangsdaten und Kamera-Uhrzeit prüfen.");return xml;}
  }
  /// <summary>
  /// Returns one entry per media profile that reports a stream URI. Each camera query can throw,
  /// which ends the whole listing.
  /// </summary>
  public static List<FoundCamera> Profiles(string endpoint,string user,string password){
   var caps=Soap(endpoint,"http://www.onvif.org/ver10/device/wsdl/GetCapabilities","<tds:GetCapabilities><tds:Category>Media</tds:Category></tds:GetCapabilities>",user,password);
   var mediaNode=caps.SelectSingleNode("//*[local-name()='Media']/*[local-name()='XAddr']");if(mediaNode==null)throw new Exception("Kein ONVIF-Media-Dienst gefunden. RTSP-Adresse manuell eintragen.");
   var mediaEndpoint=mediaNode.InnerText;
   var profiles=Soap(mediaEndpoint,"http://www.onvif.org/ver10/media/wsdl/GetProfiles","<trt:GetProfiles/>",user,password);var result=new List<FoundCamera>();
   foreach(XmlNode profile in profiles.SelectNodes("//*[local-name()='Profiles']")){
    // Every profile is assumed to carry a token attribute. A profile without one throws a
    // NullReferenceException here.
    var token=profile.Attributes["token"].Value;var name=profile.SelectSingleNode("*[local-name()='Name']");
    var uriDoc=Soap(mediaEndpoint,"http://www.onvif.org/ver10/media/wsdl/GetStreamUri","<trt:GetStreamUri><trt:StreamSetup><tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport></trt:StreamSetup><trt:ProfileToken>"+Escape(token)+"</trt:ProfileToken></trt:GetStreamUri>",user,password);
    // A profile whose reply has no Uri is skipped, not reported.
    var uriNode=uriDoc.SelectSingleNode("//*[local-name()='Uri']");if(uriNode==null)continue;var builder=new UriBuilder(uriNode.InnerText);
    // The credentials are percent-escaped into the RTSP URI, so the player can log in. For
    // example, user "a b" becomes "a%20b".
    if(!string.IsNullOrEmpty(user)){builder.UserName=Uri.EscapeDataString(user);builder.Password=Uri.EscapeDataString(password);}
    var width=profile.SelectSingleNode(".//*[local-name()='Resolution']/*[local-name()='Width']");
    var height=profile.SelectSingleNode(".//*[local-name()='Resolution']/*[local-name()='Height']");
    var source=profile.SelectSingleNode(".//*[local-name()='SourceToken']");
    // A missing or non-numeric width or height stays 0, which gives a label such as "Main · 0×0".
    int width0=0,height0=0;if(width!=null)int.TryParse(width.InnerText,out width0);if(height!=null)int.TryParse(height.InnerText,out height0);
    // The label is the profile name, or the token when there is no name, followed by the
    // resolution, e.g. "Main · 1920×1080". A missing SourceToken is recorded as "default".
    result.Add(new FoundCamera(){ProfileToken=token,MediaEndpoint=mediaEndpoint,Name=(name==null?token:name.InnerText)+" · "+width0+"×"+height0,Address=builder.Uri.AbsoluteUri,Kind="ONVIF",Width=width0,Height=height0,Source=source==null?"default":source.InnerText});
   }
   return result;
  }
  /// <summary>
  /// Returns null when the camera has no usable PTZ. V380 cameras skip ONVIF entirely and always
  /// report pan/tilt without zoom.
  /// </summary>
  public static PtzConnection DetectPtz(Camera camera){
   if(camera.Kind=="V380")return new PtzConnection(){V380Url=camera.Url,PanTilt=true,Zoom=false};
   if(camera.Kind=="USB"||string.IsNullOrWhiteSpace(camera.DeviceService))return null;
   // The user info is split at the first colon only, so "admin:pa:ss" gives user "admin" and
   // password "pa:ss". Without user info, both come out empty.
   var uri=new Uri(camera.Url);var info=uri.UserInfo.Split(new[]{':'},2);var user=Uri.UnescapeDataString(info[0]);var password=info.Length>1?Uri.UnescapeDataString(info[1]):"";
   var caps=Soap(camera.DeviceService,"http://www.onvif.org/ver10/device/wsdl/GetCapabilities","<tds:GetCapabilities><tds:Category>All</tds:Category></tds:GetCapabilities>",user,password);
   // Both the PTZ and the media service addresses are required, because the profile token comes
   // from the media service.
   var ptzNode=caps.SelectSingleNode("//*[local-name()='PTZ']/*[local-name()='XAddr']");var mediaNode=caps.SelectSingleNode("//*[local-name()='Media']/*[local-name()='XAddr']");if(ptzNode==null||mediaNode==null)return null;
   var profiles=Soap(mediaNode.InnerText,"http://www.onvif.org/ver10/media/wsdl/GetProfiles","<trt:GetProfiles/>",user,password);
   var allProfiles=profiles.SelectNodes("//*[local-name()='Profiles']").Cast<XmlNode>().Where(p=>p.SelectSingleNode("*[local-name()='PTZConfiguration']")!=null).ToList();
   // Only profiles with a PTZ configuration count. The one whose video source matches
   // camera.SourceId is preferred, and otherwise the first such profile is used.
   var profile=allProfiles.FirstOrDefault(p=>p.SelectSingleNode(".//*[local-name()='SourceToken']")!=null&&p.SelectSingleNode(".//*[local-name()='SourceToken']").InnerText==camera.SourceId)??allProfiles.FirstOrDefault();if(profile==null)return null;
   var nodes=Soap(ptzNode.InnerText,PtzNamespace+"GetNodes","<tptz:GetNodes/>",user,password);
   // These flags are true if any node in the reply advertises continuous velocity, not just the
   // node of the chosen profile.
   bool panTilt=nodes.SelectSingleNode("//*[local-name()='ContinuousPanTiltVelocitySpace']")!=null;bool zoom=nodes.SelectSingleNode("//*[local-name()='ContinuousZoomVelocitySpace']")!=null;
   var maximum=0;var nodeToken=profile.SelectSingleNode("*[local-name()='PTZConfiguration']/*[local-name()='NodeToken']")==null?"":profile.SelectSingleNode("*[local-name()='PTZConfiguration']/*[local-name()='NodeToken']").InnerText;
   var node=nodes.SelectNodes("//*[local-name()='PTZNode']").Cast<XmlNode>().FirstOrDefault(n=>n.Attributes["token"]!=null&&n.Attributes["token"].Value==nodeToken);
   // When no node token matches but the camera reports exactly one node, that node is assumed.
   if(node==null&&nodes.SelectNodes("//*[local-name()='PTZNode']").Count==1)node=nodes.SelectSingleNode("//*[local-name()='PTZNode']");
   var max=node==null?null:node.SelectSingleNode("*[local-name()='MaximumNumberOfPresets']");if(max!=null)int.TryParse(max.InnerText,out maximum);
   // A camera that can neither move nor store presets is treated as having no PTZ.
   if(!panTilt&&!zoom&&maximum<=0)return null;
   return new PtzConnection(){Endpoint=ptzNode.InnerText,Token=profile.Attributes["token"].Value,User=user,Password=password,PanTilt=panTilt,Zoom=zoom,PresetsSupported=maximum>0,MaxPresets=maximum};
  }
  internal static void PtzMove(PtzConnection ptz,double x,double y,double zoom,int duration){
   // Velocities use the invariant culture, so 0.5 is written with a dot under every locale. Axes
   // the camera lacks are left out of the request.
   var velocity=(ptz.PanTilt?"<tt:PanTilt x=\""+x.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\" y=\""+y.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\"/>":"");
   if(ptz.Zoom)velocity+="<tt:Zoom x=\""+zoom.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\"/>";
   // The duration in milliseconds becomes an ISO 8601 duration: 1500 gives "PT1.500S", after which
   // the camera stops on its own.
   Soap(ptz.Endpoint,PtzNamespace+"ContinuousMove","<tptz:ContinuousMove><tptz:ProfileToken>"+Escape(ptz.Token)+"</tptz:ProfileToken><tptz:Velocity>"+velocity+"</tptz:Velocity><tptz:Timeout>PT"+(duration/1000.0).ToString("0.000",System.Globalization.CultureInfo.InvariantCulture)+"S</tptz:Timeout></tptz:ContinuousMove>",ptz.User,ptz.Password);
  }
  /// <summary>
  /// Stop is requested only for the axes that DetectPtz found, since the flags mirror PanTilt and
  /// Zoom.
  /// </summary>
  internal static void PtzStop(PtzConnection ptz){Soap(ptz.Endpoint,PtzNamespace+"Stop","<tptz:Stop><tptz:ProfileToken>"+Escape(ptz.Token)+"</tptz:ProfileToken><tptz:PanTilt>"+(ptz.PanTilt?"true":"false")+"</tptz:PanTilt><tptz:Zoom>"+(ptz.Zoom?"true":"false")+"</tptz:Zoom></tptz:Stop>",ptz.User,ptz.Password);}
  /// <summary>
  /// Only Preset elements directly under the response that carry a token attribute are listed. A
  /// missing Name becomes an empty string.
  /// </summary>
  public static List<PtzPreset>GetPresets(PtzConnection ptz){var doc=Soap(ptz.Endpoint,PtzNamespace+"GetPresets","<tptz:GetPresets><tptz:ProfileToken>"+Escape(ptz.Token)+"</tptz:ProfileToken></tptz:GetPresets>",ptz.User,ptz.Password);return doc.SelectNodes("//*[local-name()='GetPresetsResponse']/*[local-name()='Preset']").Cast<XmlNode>().Where(n=>n.Attributes["token"]!=null).Select(n=>new PtzPreset(){Token=n.Attributes["token"].Value,Name=n.SelectSingleNode("*[local-name()='Name']")==null?"":n.SelectSingleNode("*[local-name()='Name']").InnerText}).ToList();}
  /// <summary>
  /// With no token, the camera creates a new preset. With a token, it overwrites that preset. The
  /// returned token is the one the camera confirms, and its absence throws.
  /// </summary>
  public static string SetPreset(PtzConnection ptz,string name,string token=null){var tokenXml=string.IsNullOrEmpty(token)?"":"<tptz:PresetToken>"+Escape(token)+"</tptz:PresetToken>";var doc=Soap(ptz.Endpoint,PtzNamespace+"SetPreset","<tptz:SetPreset><tptz:ProfileToken>"+Escape(ptz.Token)+"</tptz:ProfileToken><tptz:PresetName>"+Escape(name)+"</tptz:PresetName>"+tokenXml+"</tptz:SetPreset>",ptz.User,ptz.Password);var node=doc.SelectSingleNode("//*[local-name()='SetPresetResponse']/*[local-name()='PresetToken']");if(node==null||string.IsNullOrWhiteSpace(node.InnerText))throw new InvalidOperationException("Kamera hat keine Positionskennung bestätigt.");return node.InnerText;}
  public static void GotoPreset(PtzConnection ptz,string token){Soap(ptz.Endpoint,PtzNamespace+"GotoPreset","<tptz:GotoPreset><tptz:ProfileToken>"+Escape(ptz.Token)+"</tptz:ProfileToken><tptz:PresetToken>"+Escape(token)+"</tptz:PresetToken></tptz:GotoPreset>",ptz.User,ptz.Password);}
  public static void RemovePreset(PtzConnection ptz,string token){Soap(ptz.Endpoint,PtzNamespace+"RemovePreset","<tptz:RemovePreset><tptz:ProfileToken>"+Escape(ptz.Token)+"</tptz:ProfileToken><tptz:PresetToken>"+Escape(token)+"</tptz:PresetToken></tptz:RemovePreset>",ptz.User,ptz.Password);}

  static bool SameStream(string a,string b){Uri x,y;return Uri.TryCreate(a,UriKind.Absolute,out x)&&Uri.TryCreate(b,UriKind.Absolute,out y)&&x.Host.Equals(y.Host,StringComparison.OrdinalIgnoreCase)&&x.PathAndQuery==y.PathAndQuery;}
  /// <summary>
  /// Profiles stays null unless a fresh discovery was run. Requested is true only when the camera
  /// returned a SetSynchronizationPoint response.
  /// </summary>
  public sealed class SynchronizationResult {public bool Requested; public List<FoundCamera> Profiles;}
  public static SynchronizationResult RequestFirstFrame(Camera camera,string address){
   var uri=new Uri(camera.Url);var info=uri.UserInfo.Split(new[]{':'},2);var user=Uri.UnescapeDataString(info[0]);var password=info.Length>1?Uri.UnescapeDataString(info[1]):"";
   // A stored variant with both a token and a media endpoint avoids the discovery round trips.
   var known=camera.StreamVariants.FirstOrDefault(v=>v.ProfileToken!=""&&v.MediaEndpoint!=""&&SameStream(v.Url,address));
   var result=new SynchronizationResult();
   string endpoint;string token;
   if(known!=null){endpoint=known.MediaEndpoint;token=known.ProfileToken;}
   else{
    // This path calls the device service, so it needs camera.DeviceService to be set.
    result.Profiles=Profiles(camera.DeviceService,user,password);
    var profile=result.Profiles.FirstOrDefault(p=>SameStream(p.Address,address));
    if(profile==null)return result;endpoint=profile.MediaEndpoint;token=profile.ProfileToken;
   }
   Uri mediaUri;
   // The request is sent only to an http or https media endpoint on the same host as the camera
   // URL, and only with a non-empty token. Otherwise the result returns with Requested false.
   if(!Uri.TryCreate(endpoint,UriKind.Absolute,out mediaUri)||!mediaUri.Host.Equals(uri.Host,StringComparison.OrdinalIgnoreCase)||(mediaUri.Scheme!=Uri.UriSchemeHttp&&mediaUri.Scheme!=Uri.UriSchemeHttps)||string.IsNullOrWhiteSpace(token))return result;
   var response=Soap(endpoint,"http://www.onvif.org/ver10/media/wsdl/SetSynchronizationPoint","<trt:SetSynchronizationPoint><trt:ProfileToken>"+Escape(token)+"</trt:ProfileToken></trt:SetSynchronizationPoint>",user,password);
   result.Requested=response.SelectSingleNode("//*[local-name()='SetSynchronizationPointResponse']")!=null;
   return result;
  }
 }
}
