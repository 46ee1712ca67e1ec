/*
 * Tests the engine's media HTTP server end to end over loopback. Each test starts a LibraryEngine,
 * builds request paths from tag values that the engine's own query returns, fetches them with
 * HttpWebRequest and checks status codes, headers and bodies. The constructor puts a 400x300 PNG
 * cover beside the First tracks and copies gold.png into the app folder before any engine starts.
 * Start must run before Send, Status or Value, because they read iEngine and iBase. Dispose hands
 * teardown to the host, which stops any engine, disposes its thread and deletes the temporary
 * folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using CyreTro.MediaServer;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    /// <summary>
    /// The engine's media HTTP server over the scanned library of LibraryEngine, with a 400x300
    /// cover in Music/First and the shipped gold medal in the app folder.
    /// </summary>
    public class MediaHttpTests : IDisposable
    {
        /// <summary>
        /// A fresh LibraryEngine per test, so each test gets its own temporary folder with the five
        /// tagged tracks already written.
        /// </summary>
        private readonly LibraryEngine iHost = new LibraryEngine();
        private Engine iEngine;
        private string iBase;

        public MediaHttpTests()
        {
            using (var cover = new Bitmap(400, 300))
            {
                // Saved before any scan so the scan finds it beside a.mp3 and b.mp3. The 4:3 shape
                // is what makes the scaled size in the artwork test come out as 200x150.
                cover.Save(Path.Combine(iHost.Music, "First", "cover.png"), ImageFormat.Png);
            }
            // The medal art the weight boxes draw on ships in the program's media server folder.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(MediaHttpTests).Assembly.Location), "cyretro.org.mediaserver", "gold.png"), Path.Combine(iHost.Root, "App", "gold.png"));
            // Called in the constructor, so it comes before every Start or StartScanned in the
            // tests below.
            ControlPoint.UseFreeHttpPort(iHost);
        }

        private void Start()
        {
            iEngine = iHost.StartScanned();
            // Built from the port the engine reports, so requests follow whichever port it
            // actually bound.
            iBase = "http://127.0.0.1:" + iEngine.HttpPort.Value;
        }

        public void Dispose()
        {
            iHost.Dispose();
        }

        /// <summary>
        /// Unwraps a WebException that carries a response (such as a 404), so tests can assert on
        /// error statuses. A failure with no response at all, such as a refused connection, still
        /// throws; the port test relies on that. The caller owns the returned response and must
        /// dispose it, as Status and Body do.
        /// </summary>
        private HttpWebResponse Send(string aPath, string aRange = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(iBase + aPath);
            // Without a proxy the request goes straight to the loopback address.
            request.Proxy = null;
            if (aRange != null)
            {
                // AddRange with one int asks for everything from that offset to the end; for "100"
                // that is the header "bytes=100-".
                request.AddRange(int.Parse(aRange));
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return (HttpWebResponse)e.Response;
            }
        }

        private HttpStatusCode Status(string aPath)
        {
            using (HttpWebResponse response = Send(aPath))
            {
                return response.StatusCode;
            }
        }

        /// <summary>
        /// Reads the whole stream, then disposes the response in every case, so a response passed
        /// here must not be used afterwards.
        /// </summary>
        private static byte[] Body(HttpWebResponse aResponse)
        {
            using (aResponse)
            using (var body = new MemoryStream())
            {
                aResponse.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }

        private string Value(string aTitle, ITag aTag)
        {
            // Single throws unless exactly one track has this title. The title is quoted so that
            // titles with spaces, such as "Blue Song", stay one value in the query.
            return iEngine.Query("server where title = \"" + aTitle + "\"").Single().First(aTag).Value;
        }

        [Fact]
        public void AudioIsServedWholeAndInParts()
        {
            Start();
            string path = Path.Combine(iHost.Music, "First", "a.mp3");
            byte[] file = File.ReadAllBytes(path);
            string audio = "/audio/" + Value("Blue Song", iEngine.TagManager.Global.Hash);
            // Substring(7) drops the 7 characters of "/audio/", so the rest must equal the hash of
            // the file's full path.
            Assert.Equal(path.Hash(), audio.Substring(7));

            HttpWebResponse whole = Send(audio);
            Assert.Equal("audio/x-mpeg", whole.ContentType);
            Assert.Equal(file, Body(whole));

            // Asking from byte 100 must give 206 Partial Content with the remainder of the file.
            HttpWebResponse part = Send(audio, aRange: "100");
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            // For a 9000-byte file this header reads "bytes 100-8999/9000": the last index is the
            // length minus one.
            Assert.Equal("bytes 100-" + (file.Length - 1) + "/" + file.Length, part.Headers["Content-Range"]);
            Assert.Equal(file.Skip(100), Body(part));

            // No track hashes to this value, so the server answers 404; Status unwraps that
            // instead of throwing.
            Assert.Equal(HttpStatusCode.NotFound, Status("/audio/0123456789abcdef"));
        }

        [Fact]
        public void ArtworkComesScaledOrWhole()
        {
            Start();
            string artwork = "/artwork/" + Value("Blue Song", iEngine.TagManager.Audio.Album);

            // size=200 gives 200 wide; keeping the 4:3 shape gives 300 * 200 / 400 = 150 high.
            using (var scaled = Image.FromStream(new MemoryStream(Body(Send(artwork + "?size=200")))))
            {
                Assert.Equal(new Size(200, 150), scaled.Size);
            }
            // size=0 returns the cover at its stored 400x300.
            using (var whole = Image.FromStream(new MemoryStream(Body(Send(artwork + "?size=0")))))
            {
                Assert.Equal(new Size(400, 300), whole.Size);
            }
            // Purr lives in Cat, where no cover was written, so its album's artwork is 404.
            Assert.Equal(HttpStatusCode.NotFound, Status("/artwork/" + Value("Purr", iEngine.TagManager.Audio.Album)));
        }

        [Fact]
        public void ContainerArtAndIconAreImages()
        {
            Start();
            // The path is the tag's id followed by a value. No track is tagged with 1987, yet the
            // server still draws a 320x320 box for it.
            string year = "/container/" + iEngine.TagManager.Audio["year"].Id + "/1987";
            using (var box = Image.FromStream(new MemoryStream(Body(Send(year)))))
            {
                Assert.Equal(new Size(320, 320), box.Size);
            }
            // The weight box is the same 320x320 size.
            using (var box = Image.FromStream(new MemoryStream(Body(Send("/container/" + iEngine.TagManager.Audio["weight"].Id + "/Gold")))))
            {
                Assert.Equal(new Size(320, 320), box.Size);
            }

            HttpWebResponse icon = Send("/icon/icon");
            Assert.Equal("image/png", icon.ContentType);
            // The icon must match App/icon.png byte for byte, as LibraryEngine wrote it.
            Assert.Equal(File.ReadAllBytes(Path.Combine(iHost.Root, "App", "icon.png")), Body(icon));
        }

        [Fact]
        public void HttpPortMovesTheServerAndIgnoresNonPorts()
        {
            // Start rather than StartScanned, because only the HTTP port matters here.
            iEngine = iHost.Start();
            string old = iEngine.HttpPort.Value;
            // Binding port 0 lets the OS choose a free port; the listener is stopped at once so
            // the engine can take that port.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();

            // "http" is not a number, so the engine keeps its old port.
            iEngine.SetHttpPort("http");
            Assert.Equal(old, iEngine.HttpPort.Value);
            // A numeric port moves the server; the asserts below check the new port answers and
            // the old one no longer does.
            iEngine.SetHttpPort(port);

            iBase = "http://127.0.0.1:" + port;
            Assert.Equal(HttpStatusCode.OK, Status("/icon/icon"));
            iBase = "http://127.0.0.1:" + old;
            // Nothing listens on the old port, so the failure has no response, and Send lets the
            // WebException through.
            Assert.Throws<WebException>(() => Status("/icon/icon"));
        }
    }
}
