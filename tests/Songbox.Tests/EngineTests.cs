/*
 * Runs a full scanned engine and checks that one album is visible through a query, a UPnP
 * ContentDirectory browse and the jukebox web page. It then checks that stopping the host closes
 * the HTTP port and leaves log files behind. The constructor picks a free HTTP port before any
 * engine starts.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using CyreTro.MediaServer;
using Xunit;

namespace Songbox.Tests
{
    public class EngineTests : System.IDisposable
    {
        private readonly LibraryEngine iHost = new LibraryEngine();

        public EngineTests()
        {
            ControlPoint.UseFreeHttpPort(iHost);
        }

        public void Dispose()
        {
            iHost.Dispose();
        }

        [Fact]
        public void AnAddedFolderIsSeenThroughQueryUpnpAndJukeboxUntilDisposed()
        {
            var engine = iHost.StartScanned();
            string port = engine.HttpPort.Value;

            var first = engine.Query("server where album.title = First sort track");
            Assert.Equal(new[] { "Red Song", "Blue Song" }, first.Select(d => d.First(engine.TagManager.Audio.Title).Value));

            var cp = new ControlPoint(engine.Udn);
            // Browses the root container "0", takes the id of the child titled Album, then browses
            // that container's children for First.
            XElement albums = cp.Browse(ControlPoint.Titled(cp.Browse("0", "BrowseDirectChildren"), "Album").Attribute("id").Value, "BrowseDirectChildren");
            ControlPoint.Titled(albums, "First");

            Assert.Contains("First", ControlPoint.Get("http://127.0.0.1:" + port + "/jukebox/index.html"));

            // After Stop nothing listens on the port, so a TCP connect fails.
            iHost.Stop();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", int.Parse(port)));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(iHost.Root, "Data", "Log")));
        }
    }
}
