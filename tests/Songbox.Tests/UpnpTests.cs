/*
 * Drives the engine's UPnP media server over loopback HTTP, the way an outside control point
 * would. ControlPoint waits for the device stack to publish a description URL for a UDN, then
 * reads the device element from that description. Each SOAP call finds its service's control URL
 * in that element and resolves it against the description URL. Browse returns the DIDL-Lite
 * carried in the Result argument. Each UpnpTests instance writes a free HTTP port into its
 * engine's settings in the constructor, before any test starts the engine, and disposes the engine
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using CyreTro.MediaServer.Server;
using CyreTro.Net.Device;
using Xunit;

namespace Songbox.Tests
{
    /// <summary>
    /// Talks to the engine's UPnP device over loopback, as a control point would, with the
    /// description's control URLs.
    /// </summary>
    internal sealed class ControlPoint
    {
        private static readonly XNamespace kDevice = "urn:schemas-upnp-org:device-1-0";
        private static readonly XNamespace kSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        public static readonly XNamespace kDidl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        public static readonly XNamespace kDc = "http://purl.org/dc/elements/1.1/";

        private readonly Uri iDescription;
        public readonly XElement Device;

        public ControlPoint(string aUdn)
        {
            // The engine may not have announced its device yet, so this waits until DescriptionUrl
            // returns non-null for the UDN; the next line would otherwise build a Uri from null.
            LibraryEngine.Wait(() => DvStack.DescriptionUrl(aUdn) != null);
            iDescription = new Uri(DvStack.DescriptionUrl(aUdn));
            // Device is the <device> element under the description's root; Invoke later searches
            // its descendants for the requested service type.
            Device = XDocument.Parse(Get(iDescription.ToString())).Root.Element(kDevice + "device");
        }

        /// <summary>
        /// Gives the engine's media HTTP server a free loopback port, so tests can run side by side.
        /// </summary>
        public static void UseFreeHttpPort(LibraryEngine aHost)
        {
            // Binding port 0 makes the OS pick an unused port; the listener is stopped at once so
            // the engine can bind that same port.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Directory.CreateDirectory(Path.Combine(aHost.Root, "Data", "Http"));
            // Writes a line such as "port=51234" to Data/Http/settings under the engine root; this
            // must happen before the engine starts so the media server reads it.
            File.WriteAllText(Path.Combine(aHost.Root, "Data", "Http", "settings"), "port=" + port + "\n");
        }

        public static string Get(string aUrl)
        {
            using (var client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(aUrl);
            }
        }

        /// <summary>
        /// The out-arguments of the answer, or the fault's UPnP error code as a WebException's
        /// message.
        /// </summary>
        public XElement Invoke(string aServiceType, string aAction, params string[] aArgs)
        {
            // First throws InvalidOperationException if the description lists no service of that
            // type.
            XElement service = Device.Descendants(kDevice + "service").First(s => s.Element(kDevice + "serviceType").Value == aServiceType);
            // The action element is named in the service type's namespace, so the body carries the
            // action as a qualified element.
            var call = new XElement(XName.Get(aAction, aServiceType));
            // aArgs holds name/value pairs; ("ObjectID", "0", "BrowseFlag", "BrowseMetadata")
            // becomes two child elements, and an odd count throws IndexOutOfRangeException on the
            // last name.
            for (int i = 0; i < aArgs.Length; i += 2)
            {
                call.Add(new XElement(aArgs[i], aArgs[i + 1]));
            }
            string body = new XElement(kSoap + "Envelope", new XElement(kSoap + "Body", call)).ToString();
            using (var client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
            {
                client.Headers["SOAPACTION"] = "\"" + aServiceType + "#" + aAction + "\"";
                client.Headers["Content-Type"] = "text/xml; charset=\"utf-8\"";
                try
                {
                    // The control URL in the description is usually relative, so it is resolved
                    // against the description URL's host and port.
                    string answer = client.UploadString(new Uri(iDescription, service.Element(kDevice + "controlURL").Value), body);
                    // The first child of the SOAP Body is the action's response element, whose
                    // children are the out-arguments.
                    return XDocument.Parse(answer).Root.Element(kSoap + "Body").Elements().First();
                }
                catch (WebException e)
                {
                    string fault = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                    // The fault body is searched by local name for errorCode, so its text (for
                    // example "701") becomes the new exception's message and tests compare against
                    // it.
                    throw new WebException(XDocument.Parse(fault).Descendants().First(x => x.Name.LocalName == "errorCode").Value);
                }
            }
        }

        public XElement Browse(string aId, string aFlag)
        {
            // A RequestedCount of 0 asks for all matching children from index 0, so one call
            // returns a whole container.
            XElement answer = Invoke("urn:schemas-upnp-org:service:ContentDirectory:1", "Browse", "ObjectID", aId, "BrowseFlag", aFlag,
                "Filter", "*", "StartingIndex", "0", "RequestedCount", "0", "SortCriteria", "");
            // Result is an escaped DIDL-Lite document inside a string argument, so it is parsed
            // separately into its own element tree.
            return XElement.Parse(answer.Element("Result").Value);
        }

        public static XElement Titled(XElement aDidl, string aTitle)
        {
            // Matches on the Dublin Core title child; First throws if no item or container has
            // that title.
            return aDidl.Elements().First(e => e.Element(kDc + "title").Value == aTitle);
        }
    }

    public class UpnpTests : IDisposable
    {
        private const string kPlaylistService = "urn:schemas-cyretro-org:service:PlaylistManager:1";

        private readonly LibraryEngine iHost = new LibraryEngine();

        public UpnpTests()
        {
            // Runs in the constructor, so the port file exists before any test calls Start or
            // StartScanned.
            ControlPoint.UseFreeHttpPort(iHost);
        }

        public void Dispose()
        {
            iHost.Dispose();
        }

        [Fact]
        public void SoapBrowseWalksFromTheRootToAPlayableTrack()
        {
            var engine = iHost.StartScanned();
            var cp = new ControlPoint(engine.Udn);
            Assert.Equal("urn:schemas-upnp-org:device:MediaServer:1", cp.Device.Element(XName.Get("deviceType", "urn:schemas-upnp-org:device-1-0")).Value);

            XElement root = cp.Browse("0", "BrowseDirectChildren");
            // Root containers must come back in exactly this order, and each must name "0" as its
            // parent.
            Assert.Equal(new[] { "Artist", "Album", "Genre", "Year", "Classical", "Media Apps", "Playlists" }, root.Elements().Select(e => e.Element(ControlPoint.kDc + "title").Value));
            Assert.All(root.Elements(), e => Assert.Equal("0", e.Attribute("parentID").Value));

            XElement albums = cp.Browse(ControlPoint.Titled(root, "Album").Attribute("id").Value, "BrowseDirectChildren");
            XElement tracks = cp.Browse(ControlPoint.Titled(albums, "First").Attribute("id").Value, "BrowseDirectChildren");
            // BrowseMetadata on the track's id returns a DIDL document with exactly one item,
            // which Single enforces.
            XElement track = cp.Browse(ControlPoint.Titled(tracks, "Red Song").Attribute("id").Value, "BrowseMetadata").Elements().Single();
            string res = track.Element(ControlPoint.kDidl + "res").Value;

            Assert.StartsWith("http://127.0.0.1:", res);
            using (var client = new WebClient { Proxy = null })
            {
                // The downloaded byte count equals the size of First/b.mp3, so the res URL of the
                // track titled "Red Song" serves that file.
                Assert.Equal(new FileInfo(Path.Combine(iHost.Music, "First", "b.mp3")).Length, client.DownloadData(res).Length);
            }
        }

        [Fact]
        public void UnknownObjectIsAnError()
        {
            var cp = new ControlPoint(iHost.Start().Udn);

            // 701 is the error code the engine returns for an object id it does not know.
            Assert.Equal("701", Assert.Throws<WebException>(() => cp.Browse("db/nothing", "BrowseMetadata")).Message);
        }

        [Fact]
        public void ConnectionManagerAndPlaylistServiceAnswer()
        {
            var cp = new ControlPoint(iHost.Start().Udn);

            XElement info = cp.Invoke("urn:schemas-upnp-org:service:ConnectionManager:1", "GetProtocolInfo");
            // Source is a comma-separated list of protocol-info strings; the split lets the test
            // match one whole entry.
            Assert.Contains("http-get:*:audio/x-mpeg:*", info.Element("Source").Value.Split(','));

            string id = cp.Invoke(kPlaylistService, "PlaylistInsert", "AfterId", "0", "Name", "Party", "Description", "", "ImageId", "0").Element("Id").Value;
            byte[] ids = Convert.FromBase64String(cp.Invoke(kPlaylistService, "PlaylistIdArray").Element("Array").Value);
            // The id array is base64 of 4-byte big-endian ids, so a single playlist with id 1
            // arrives as bytes {0, 0, 0, 1}.
            Assert.Equal(new byte[] { 0, 0, 0, byte.Parse(id) }, ids);
        }
    }
}
