using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace CalsaLor {
    /// <summary>
    /// Shared result of both searches; Onvif and Usb fill only Name, Address and Kind.
    /// </summary>
    public class FoundCamera {
        public string Name, Address, Kind, ProfileToken="", MediaEndpoint="", Source="";
        public int Width, Height;
        public override string ToString() { return Name + "   " + Address; }
    }
    public static class Discovery {
        public static List<FoundCamera> Onvif() {
            List<FoundCamera> found=new List<FoundCamera>();
            // Only interfaces that are up, and only their non-loopback IPv4 addresses, take part;
            // with none, no task starts and the result is empty.
            List<IPAddress> addresses=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)).Select(a=>a.Address).ToList();
            Task<List<FoundCamera>>[] tasks=addresses.Select(ip=>Task.Run(() => {
                List<FoundCamera> local=new List<FoundCamera>();
                try {
                    // Binding to the interface address and setting it as the multicast interface
                    // sends the probe out through that adapter, so each attached network gets its
                    // own probe.
                    using(UdpClient client=new UdpClient(new IPEndPoint(ip,0))) {
                        // The 700 ms receive timeout makes Receive throw a SocketException, which
                        // is caught below so the loop can recheck the four-second deadline.
                        client.Client.ReceiveTimeout=700; client.Client.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastInterface,ip.GetAddressBytes());
                        string probe="<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"><s:Header><a:MessageID>uuid:"+Guid.NewGuid()+"</a:MessageID><a:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To><a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action></s:Header><s:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></s:Body></s:Envelope>";
                        byte[] data=Encoding.UTF8.GetBytes(probe); client.Send(data,data.Length,new IPEndPoint(IPAddress.Parse("239.255.255.250"),3702));
                        DateTime end=DateTime.UtcNow.AddSeconds(4);
                        while(DateTime.UtcNow<end){
                            try{
                                IPEndPoint remote=new IPEndPoint(IPAddress.Any,0); string response=Encoding.UTF8.GetString(client.Receive(ref remote));
                                XmlDocument doc=new XmlDocument(); doc.XmlResolver=null; doc.LoadXml(response);
                                foreach(XmlNode node in doc.SelectNodes("//*[local-name()='XAddrs']")) {
                                    // XAddrs may hold several space-separated addresses; only
                                    // absolute http or https ones are kept, each named after its
                                    // host.
                                    string[] addrs=node.InnerText.Split(' ');
                                    foreach(string a in addrs) {
                                        Uri uri; if(Uri.TryCreate(a,UriKind.Absolute,out uri)&&(uri.Scheme=="http"||uri.Scheme=="https")) local.Add(new FoundCamera{Name="ONVIF "+uri.Host,Address=a,Kind="ONVIF"});
                                    }
                                }
                            }catch(SocketException){}catch(XmlException){}
                        }
                    }
                }catch{}
                return local;
            })).ToArray();
            // Blocks until every interface has finished listening, about four to five seconds.
            Task.WaitAll(tasks); foreach(Task<List<FoundCamera>> t in tasks)found.AddRange(t.Result);
            // Keeps the first entry for each address, so a camera answering on two adapters with
            // the same XAddrs appears once.
            return found.GroupBy(x=>x.Address).Select(g=>g.First()).ToList();
        }

        /// <summary>
        /// PreserveSig hands back the HRESULT as an int instead of throwing, so the callers check
        /// the returned value themselves.
        /// </summary>
        [ComImport][Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ICreateDevEnum { [PreserveSig] int CreateClassEnumerator(ref Guid cat,out System.Runtime.InteropServices.ComTypes.IEnumMoniker en,int flags); }
        [ComImport][Guid("55272A00-42CB-11CE-8135-00AA004BB851")][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IPropertyBag { [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)]string name,out object value,IntPtr error); [PreserveSig] int Write(string name,ref object value); }
        public static List<FoundCamera> Usb() {
            List<FoundCamera> result=new List<FoundCamera>(); ICreateDevEnum dev=null; int hr; System.Runtime.InteropServices.ComTypes.IEnumMoniker en=null;
            // DirectShow is part of Windows; elsewhere creating its COM class would end the process.
            if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return result;
            try{
                dev=(ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86")));
                Guid video=new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
                // A nonzero result or a null enumerator means there is nothing to list, and an
                // empty list is returned.
                hr=dev.CreateClassEnumerator(ref video,out en,0); if(hr!=0||en==null)return result;
                System.Runtime.InteropServices.ComTypes.IMoniker[] mk=new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                // Fetches one moniker at a time; the finally block releases it and its property
                // bag even when reading the name fails, so COM references do not pile up.
                while(en.Next(1,mk,IntPtr.Zero)==0){
                    object storage=null;
                    try{
                        Guid iid=typeof(IPropertyBag).GUID; mk[0].BindToStorage(null,null,ref iid,out storage);
                        object nameObject; if(((IPropertyBag)storage).Read("FriendlyName",out nameObject,IntPtr.Zero)!=0)continue;
                        string name=(string)nameObject;
                        // The device's friendly name is both the display name and the part after
                        // video= in the address.
                        result.Add(new FoundCamera{Name=name,Address="av://dshow:video="+name,Kind="USB"});
                    }finally{if(storage!=null)Marshal.ReleaseComObject(storage);Marshal.ReleaseComObject(mk[0]);}
                }
            }catch{}finally{if(en!=null)Marshal.ReleaseComObject(en);if(dev!=null)Marshal.ReleaseComObject(dev);}
            return result;
        }
    }
}
