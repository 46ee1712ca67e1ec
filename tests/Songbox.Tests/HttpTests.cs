using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Os;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    public class HttpTests
    {
        // Sends raw request text on one connection and returns all the server sends until it closes.
        private static string Send(HttpServer aServer, string aRequest)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", aServer.Endpoint.Port))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(aRequest);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        private static Func<IHttpEnvironment, Task> Echo(string aName)
        {
            return e => Task.Factory.StartNew(() =>
            {
                string body = new StreamReader(e.RequestBody).ReadToEnd();
                e.StatusCode = 201;
                e.ResponseHeaders["X-Handler"] = new string[] { aName };
                e.FlushSendHtml("{0} {1} {2} {3} {4}", aName, e.Method, string.Join("|", e.Remainder), e.Query, body);
            });
        }

        [Fact]
        public void RequestsReachTheirHandlerAndResponsesComeBack()
        {
            // One connection slot: the second connection reuses the first one's session.
            using (HttpServer server = new HttpServer(IPAddress.Loopback, 0, 1))
            {
                server.AddHttpHandler("a", Echo("a"));
                server.AddHttpHandler("b", Echo("b"));
                string twoRequests = Send(server,
                    "POST /b/x/y%20z?q=1 HTTP/1.1\r\nHost: h\r\nContent-Length: 4\r\n\r\nbody" +
                    "GET /a HTTP/1.1\r\nHost: h\r\nConnection: close\r\n\r\n");
                Assert.Equal(
                    "HTTP/1.1 201 Created\r\nX-Handler: b\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: 21\r\nConnection: keep-alive\r\n\r\n" +
                    "b POST x|y z q=1 body" +
                    "HTTP/1.1 201 Created\r\nX-Handler: a\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: 8\r\nConnection: close\r\n\r\n" +
                    "a GET   ", twoRequests);
                Assert.Equal("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", Send(server, "GET /c HTTP/1.0\r\n\r\n"));
            }
        }

        [Fact]
        public void BadRequestLineGetsBadRequest()
        {
            using (HttpServer server = new HttpServer(IPAddress.Loopback, 0, 1))
            {
                server.AddHttpHandler("a", Echo("a"));
                Assert.Equal("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", Send(server, "GET /a\r\nHost: h\r\n\r\n"));
            }
        }

        // Writes part of an array, then two lines longer than a session's 256 KiB send region.
        private class PartAndLongLines : CyreTro.Tcp.ITcpSessionHandler
        {
            public void Process(CyreTro.Tcp.ITcpStream aStream, Action aCallback)
            {
                aStream.Write(Encoding.ASCII.GetBytes("abcde"), 0, 3);
                aStream.WriteLineLf(new string('l', 300000), Encoding.ASCII);
                aStream.WriteLineCrLf(new string('c', 300000), Encoding.ASCII);
                aCallback();
            }
        }

        [Fact]
        public void TcpWritesSendTheBytesAskedForWhateverTheirLength()
        {
            // One session, whose send region ends the server's shared buffer.
            var server = new CyreTro.Tcp.TcpServer(IPAddress.Loopback, 0, 1, new PartAndLongLines());
            using (TcpClient client = new TcpClient("127.0.0.1", server.Endpoint.Port) { ReceiveTimeout = 30000 })
            {
                Assert.Equal("abc" + new string('l', 300000) + "\n" + new string('c', 300000) + "\r\n", new StreamReader(client.GetStream()).ReadToEnd());
            }
            server.Dispose();
        }

        [Fact]
        public void LogManagerWritesReadsBackAndClears()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                // Files older than three days and names that are not dates go when the log opens.
                Directory.CreateDirectory(Path.Combine(root, "Log"));
                File.WriteAllText(Path.Combine(root, "Log", "2000-01-01"), "");
                File.WriteAllText(Path.Combine(root, "Log", "notes"), "");
                using (LogManager log = new LogManager(root))
                {
                    Assert.Single(Directory.GetFiles(Path.Combine(root, "Log")));
                    DateTime now = DateTime.Now;
                    // The second line of a multi-line message is not an entry of its own.
                    new LogHandler(log, "app").LogWarning("Scan", "first line\nsecond");
                    log.Write("Http", "done now", LogSeverity.Error, "app", now);
                    ILogEntry[] entries = log.Read().ToArray();
                    Assert.Equal(new string[] { "first line", "done now" }, entries.Select(e => e.Message));
                    ILogEntry entry = entries[1];
                    Assert.Equal(new object[] { "app", LogSeverity.Error, "Http" }, new object[] { entry.App, entry.Severity, entry.Type });
                    Assert.Equal(now.ToString("yyyy-MM-dd HH:mm:ss.fff"), entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    log.Clear();
                    Assert.Empty(log.Read());
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
