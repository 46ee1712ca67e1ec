// Stand-in for the maker's UPnP device stack (CyreTro.Net.Core, CyreTro.Net.Device,
// CyreTro.Net.Device.Providers), generic device part only. An enabled device is served over HTTP on
// loopback (127.0.0.1, a free port): its description, each service's SCPD and SOAP control, and its
// resources. There is no SSDP and no eventing; evented values are kept but not sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using CyreTro.Net.Core;
using CyreTro.Net.Device.Providers;

namespace CyreTro.Net.Core
{
    /// <summary>
    /// Serves the device's resource space (GET /&lt;udn&gt;/resource/&lt;tail&gt;).
    /// </summary>
    public interface IResourceManager : IDisposable
    {
        /// <summary>
        /// The whole resource at aTail (segments joined by '/'), or null when nothing matches.
        /// </summary>
        byte[] Read(string aTail, string aQuery, out string aMimeType);
    }
}

namespace CyreTro.Net.Device
{
    /// <summary>
    /// A device: attributes, the providers that registered with it and its resource manager.
    /// Starts disabled; ModifiableDvDevice publishes it.
    /// </summary>
    public class DvDeviceStandard
    {
        private readonly string iUdn;
        private readonly IResourceManager iResourceManager;
        private readonly Dictionary<string, string> iAttributes;
        private readonly List<DvProvider> iProviders;

        public DvDeviceStandard(string aUdn, IResourceManager aResourceManager)
        {
            iUdn = aUdn;
            iResourceManager = aResourceManager;
            iAttributes = new Dictionary<string, string>();
            iProviders = new List<DvProvider>();
        }

        public string Udn { get { return iUdn; } }

        internal IResourceManager ResourceManager { get { return iResourceManager; } }

        public void SetAttribute(string aKey, string aValue)
        {
            lock (iAttributes)
            {
                iAttributes[aKey] = aValue;
            }
        }

        internal string Attribute(string aKey)
        {
            lock (iAttributes)
            {
                string value;
                return iAttributes.TryGetValue(aKey, out value) ? value : null;
            }
        }

        internal void AddProvider(DvProvider aProvider)
        {
            lock (iProviders)
            {
                iProviders.Add(aProvider);
            }
        }

        internal DvProvider Provider(string aType)
        {
            lock (iProviders)
            {
                return iProviders.FirstOrDefault(p => p.Type == aType);
            }
        }

        /// <summary>
        /// "upnp.org" becomes "schemas-upnp-org" in type urns and "upnp-org" in service ids.
        /// </summary>
        internal static string UrnDomain(string aDomain)
        {
            return "schemas-" + aDomain.Replace('.', '-');
        }

        internal string DescriptionXml(string aHost)
        {
            StringBuilder b = new StringBuilder();
            b.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            b.Append("<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><device>");
            b.AppendFormat("<deviceType>urn:{0}:device:{1}:{2}</deviceType>", UrnDomain(Attribute("Upnp.Domain")), Attribute("Upnp.Type"), Attribute("Upnp.Version"));
            AppendElement(b, "friendlyName", "Upnp.FriendlyName");
            AppendElement(b, "manufacturer", "Upnp.Manufacturer");
            AppendElement(b, "manufacturerURL", "Upnp.ManufacturerUrl");
            AppendElement(b, "modelName", "Upnp.ModelName");
            AppendElement(b, "modelURL", "Upnp.ModelUrl");
            b.AppendFormat("<UDN>uuid:{0}</UDN>", iUdn);
            b.Append(Attribute("Upnp.DeviceXmlExtension"));
            b.Append(Attribute("Upnp.IconList"));
            b.Append("<serviceList>");
            lock (iProviders)
            {
                foreach (DvProvider p in iProviders)
                {
                    b.Append("<service>");
                    b.AppendFormat("<serviceType>{0}</serviceType>", p.ServiceType);
                    b.AppendFormat("<serviceId>urn:{0}:serviceId:{1}</serviceId>", p.Domain.Replace('.', '-'), p.Type);
                    b.AppendFormat("<SCPDURL>/{0}/{1}/scpd.xml</SCPDURL>", iUdn, p.Type);
                    b.AppendFormat("<controlURL>/{0}/{1}/control</controlURL>", iUdn, p.Type);
                    b.AppendFormat("<eventSubURL>/{0}/{1}/event</eventSubURL>", iUdn, p.Type);
                    b.Append("</service>");
                }
            }
            b.Append("</serviceList>");
            string presentation = Attribute("Upnp.PresentationUrl");
            if (presentation != null)
            {
                b.AppendFormat("<presentationURL>{0}</presentationURL>", SecurityElement.Escape("http://" + aHost + presentation));
            }
            b.Append("</device></root>");
            return b.ToString();
        }

        private void AppendElement(StringBuilder aBuilder, string aElement, string aKey)
        {
            string value = Attribute(aKey);
            if (value != null)
            {
                aBuilder.AppendFormat("<{0}>{1}</{0}>", aElement, SecurityElement.Escape(value));
            }
        }
    }

    /// <summary>
    /// Publishes a device on the loopback host while enabled.
    /// </summary>
    public class ModifiableDvDevice
    {
        private readonly DvDeviceStandard iDevice;
        private readonly object iLock;
        private bool iEnabled;

        public ModifiableDvDevice(DvDeviceStandard aDevice)
        {
            iDevice = aDevice;
            iLock = new object();
        }

        /// <summary>
        /// No announcements are sent, so a change is seen at the next description fetch.
        /// </summary>
        public void Modify(Action<DvDeviceStandard> aAction)
        {
            lock (iLock)
            {
                aAction(iDevice);
            }
        }

        public void Enable()
        {
            lock (iLock)
            {
                if (!iEnabled)
                {
                    iEnabled = true;
                    DvStack.Add(iDevice);
                }
            }
        }

        public void Disable()
        {
            lock (iLock)
            {
                if (iEnabled)
                {
                    iEnabled = false;
                    DvStack.Remove(iDevice);
                }
            }
        }

        /// <summary>
        /// Withdraws the device and disposes its resource manager.
        /// </summary>
        public Task Dispose()
        {
            Disable();
            iDevice.ResourceManager.Dispose();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// The loopback host: serves the published devices, keyed by udn. It listens only while at least
    /// one device is published.
    /// </summary>
    public static class DvStack
    {
        private static readonly object iLock = new object();
        private static readonly Dictionary<string, DvDeviceStandard> iDevices = new Dictionary<string, DvDeviceStandard>();
        private static HttpListener iListener;
        private static int iPort;

        /// <summary>
        /// The description url of a published device, or null.
        /// </summary>
        public static string DescriptionUrl(string aUdn)
        {
            lock (iLock)
            {
                if (!iDevices.ContainsKey(aUdn))
                {
                    return null;
                }
                return string.Format("http://127.0.0.1:{0}/{1}/device.xml", iPort, aUdn);
            }
        }

        internal static void Add(DvDeviceStandard aDevice)
        {
            lock (iLock)
            {
                if (iListener == null)
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    iPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    iListener = new HttpListener();
                    iListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", iPort));
                    iListener.Start();
                    HttpListener listener = iListener;
                    Thread thread = new Thread(() => Serve(listener));
                    thread.IsBackground = true;
                    thread.Start();
                }
                iDevices[aDevice.Udn] = aDevice;
                Console.WriteLine("UPnP device {0} at http://127.0.0.1:{1}/{0}/device.xml", aDevice.Udn, iPort);
            }
        }

        internal static void Remove(DvDeviceStandard aDevice)
        {
            lock (iLock)
            {
                iDevices.Remove(aDevice.Udn);
                if (iDevices.Count == 0 && iListener != null)
                {
                    iListener.Close();
                    iListener = null;
                }
            }
        }

        private static void Serve(HttpListener aListener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = aListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext aContext)
        {
            HttpListenerResponse response = aContext.Response;
            try
            {
                // /<udn>/device.xml, /<udn>/<Type>/scpd.xml, /<udn>/<Type>/control, /<udn>/resource/<tail>
                string[] segments = aContext.Request.Url.AbsolutePath.Trim('/').Split('/').Select(s => Uri.UnescapeDataString(s)).ToArray();
                DvDeviceStandard device = null;
                lock (iLock)
                {
                    if (segments.Length >= 2)
                    {
                        iDevices.TryGetValue(segments[0], out device);
                    }
                }
                byte[] body = null;
                string type = "text/xml; charset=\"utf-8\"";
                int status = 200;
                string method = aContext.Request.HttpMethod;
                if (device == null)
                {
                }
                else if (method == "GET" && segments.Length == 2 && segments[1] == "device.xml")
                {
                    body = Encoding.UTF8.GetBytes(device.DescriptionXml(aContext.Request.Url.Host));
                }
                else if (method == "GET" && segments.Length >= 3 && segments[1] == "resource")
                {
                    string query = aContext.Request.Url.Query.TrimStart('?');
                    body = device.ResourceManager.Read(string.Join("/", segments.Skip(2)), query, out type);
                }
                else if (segments.Length == 3)
                {
                    DvProvider provider = device.Provider(segments[1]);
                    if (provider != null && method == "GET" && segments[2] == "scpd.xml")
                    {
                        body = Encoding.UTF8.GetBytes(provider.ScpdXml());
                    }
                    else if (provider != null && method == "POST" && segments[2] == "control")
                    {
                        string soapAction = (aContext.Request.Headers["SOAPACTION"] ?? "").Trim('"');
                        string action = soapAction.Substring(soapAction.IndexOf('#') + 1);
                        string request;
                        using (StreamReader reader = new StreamReader(aContext.Request.InputStream, Encoding.UTF8))
                        {
                            request = reader.ReadToEnd();
                        }
                        body = Encoding.UTF8.GetBytes(provider.Invoke(action, request, out status));
                    }
                }
                if (body == null)
                {
                    status = 404;
                    body = new byte[0];
                    type = "text/plain";
                }
                response.StatusCode = status;
                response.ContentType = type ?? "application/octet-stream";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine("UPnP request failed: " + e.Message);
                response.StatusCode = 500;
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

namespace CyreTro.Net.Device.Providers
{
    /// <summary>
    /// A UPnP error raised from an action; answered as a SOAP fault.
    /// </summary>
    public class ActionError : Exception
    {
        public ActionError(int aCode, string aDescription)
            : base(aDescription)
        {
            Code = aCode;
        }

        public int Code { get; private set; }
    }

    /// <summary>
    /// Base of a service: action registration and evented values. Registers with the device in its
    /// constructor; Dispose leaves the device alone.
    /// </summary>
    public abstract class DvProvider : IDisposable
    {
        private class ActionEntry
        {
            public string[] In;
            public string[] Out;
            public Func<string[], string[]> Handler;
        }

        private readonly Dictionary<string, ActionEntry> iActions;
        private readonly Dictionary<string, string> iProperties;

        protected DvProvider(DvDeviceStandard aDevice, string aDomain, string aType, uint aVersion)
        {
            Domain = aDomain;
            Type = aType;
            ServiceType = string.Format("urn:{0}:service:{1}:{2}", DvDeviceStandard.UrnDomain(aDomain), aType, aVersion);
            iActions = new Dictionary<string, ActionEntry>();
            iProperties = new Dictionary<string, string>();
            aDevice.AddProvider(this);
        }

        public string Domain { get; private set; }
        public string Type { get; private set; }
        public string ServiceType { get; private set; }

        /// <summary>
        /// aHandler gets the in-arguments in the order of aIn and returns the out-arguments in the
        /// order of aOut; it may throw ActionError.
        /// </summary>
        protected void EnableAction(string aName, string[] aIn, string[] aOut, Func<string[], string[]> aHandler)
        {
            iActions[aName] = new ActionEntry { In = aIn, Out = aOut, Handler = aHandler };
        }

        /// <summary>
        /// Sets an evented value.
        /// </summary>
        protected void SetProperty(string aName, string aValue)
        {
            lock (iProperties)
            {
                iProperties[aName] = aValue;
            }
        }

        internal string ScpdXml()
        {
            StringBuilder b = new StringBuilder();
            b.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            b.Append("<scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList>");
            HashSet<string> arguments = new HashSet<string>();
            foreach (KeyValuePair<string, ActionEntry> a in iActions)
            {
                b.AppendFormat("<action><name>{0}</name><argumentList>", a.Key);
                foreach (string arg in a.Value.In)
                {
                    b.AppendFormat("<argument><name>{0}</name><direction>in</direction><relatedStateVariable>A_ARG_TYPE_{0}</relatedStateVariable></argument>", arg);
                    arguments.Add(arg);
                }
                foreach (string arg in a.Value.Out)
                {
                    b.AppendFormat("<argument><name>{0}</name><direction>out</direction><relatedStateVariable>A_ARG_TYPE_{0}</relatedStateVariable></argument>", arg);
                    arguments.Add(arg);
                }
                b.Append("</argumentList></action>");
            }
            b.Append("</actionList><serviceStateTable>");
            lock (iProperties)
            {
                foreach (string p in iProperties.Keys)
                {
                    b.AppendFormat("<stateVariable sendEvents=\"yes\"><name>{0}</name><dataType>string</dataType></stateVariable>", p);
                }
            }
            foreach (string arg in arguments)
            {
                b.AppendFormat("<stateVariable sendEvents=\"no\"><name>A_ARG_TYPE_{0}</name><dataType>string</dataType></stateVariable>", arg);
            }
            b.Append("</serviceStateTable></scpd>");
            return b.ToString();
        }

        /// <summary>
        /// Runs the action named in a SOAP request and returns the SOAP response or fault.
        /// </summary>
        internal string Invoke(string aAction, string aRequest, out int aStatus)
        {
            try
            {
                ActionEntry entry;
                if (!iActions.TryGetValue(aAction, out entry))
                {
                    throw new ActionError(401, "Invalid Action");
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(aRequest);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                XmlNode call = doc.SelectSingleNode("/s:Envelope/s:Body/*", ns);
                string[] args = new string[entry.In.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    XmlNode arg = call == null ? null : call.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.LocalName == entry.In[i]);
                    if (arg == null)
                    {
                        throw new ActionError(402, "Invalid Args");
                    }
                    args[i] = arg.InnerText;
                }
                string[] outs = entry.Handler(args);
                StringBuilder b = new StringBuilder();
                b.AppendFormat("<u:{0}Response xmlns:u=\"{1}\">", aAction, ServiceType);
                for (int i = 0; i < entry.Out.Length; i++)
                {
                    b.AppendFormat("<{0}>{1}</{0}>", entry.Out[i], SecurityElement.Escape(outs[i] ?? ""));
                }
                b.AppendFormat("</u:{0}Response>", aAction);
                aStatus = 200;
                return Envelope(b.ToString());
            }
            catch (Exception e)
            {
                ActionError error = e as ActionError ?? new ActionError(501, "Action Failed");
                aStatus = 500;
                return Envelope(string.Format("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{0}</errorCode><errorDescription>{1}</errorDescription></UPnPError></detail></s:Fault>", error.Code, SecurityElement.Escape(error.Message)));
            }
        }

        private static string Envelope(string aBody)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + aBody + "</s:Body></s:Envelope>";
        }

        public virtual void Dispose()
        {
        }
    }
}
