/*
 * Serves a line-based browse protocol over TCP. A TcpServerPort owns the listening port and hands
 * each connection to Process, which opens one browse session and keeps it until input ends.
 * Process chains asynchronous reads: each line goes through Command to one session call, and the
 * answer is written before the next read is requested. Change notifications and answers share one
 * lock, so their lines never interleave.
 */
using System;
using System.Linq;
using System.Text;

using CyreTro.Os.App;
using CyreTro.Tcp;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Runs one browse session per TCP connection. Commands, one a line: "home", "refresh",
    /// "up &lt;levels&gt;", "down &lt;value&gt;". Each is answered "location" followed by the escaped
    /// location values, tab-separated; a refused command is answered "error". "changed" is sent
    /// whenever the session's content changes.
    /// </summary>
    public class TcpServerBrowse : ITcpSessionHandler, IDisposable
    {
        private const uint kDefaultPort = 9111;

        private readonly IBrowseHandler iBrowseHandler;
        private readonly TcpServerPort iServer;

        public TcpServerBrowse(string aDataRoot, IWatchableThread aWatchableThread, IAdapterAddressProvider aAdapterAddressProvider,
            IBrowseHandler aBrowseHandler, ITagManager aTagManager)
        {
            iBrowseHandler = aBrowseHandler;
            // This object is the port's session handler. The port setting is kept under
            // aDataRoot/Browse and falls back to 9111.
            iServer = new TcpServerPort(aDataRoot, "Browse", kDefaultPort, aWatchableThread, aAdapterAddressProvider, this);
        }

        public IWatchable<string> BrowsePort { get { return iServer.Port; } }

        public bool SetBrowsePort(string aValue)
        {
            return iServer.SetPort(aValue);
        }

        public void Process(ITcpStream aStream, Action aCallback)
        {
            IBrowseSession session = iBrowseHandler.CreateBrowseSession();
            // Guards both the stream writes and the closed flag.
            object writeLock = new object();
            bool closed = false;

            // A change may be raised just after the connection ends; it is then not written.
            EventHandler<EventArgs> changed = (sender, args) =>
            {
                lock (writeLock)
                {
                    if (!closed)
                    {
                        aStream.WriteLineLf("changed", Encoding.UTF8);
                    }
                }
            };

            session.ContentsChanged += changed;

            // Declared before it is assigned so the lambda can request the next read with itself.
            Action<string> read = null;

            read = (line) =>
            {
                // A null line is the end of input. The session is unhooked and disposed, aCallback
                // ends the connection, and no further read is requested.
                if (line == null)
                {
                    lock (writeLock)
                    {
                        // Set under the lock, so a change handler already writing finishes first,
                        // and a later one sees closed and writes nothing.
                        closed = true;
                    }

                    session.ContentsChanged -= changed;
                    session.Dispose();
                    aCallback();
                    return;
                }

                IBrowseContainer container = Command(session, line);

                lock (writeLock)
                {
                    // For location Music and a<tab>b, the line is location, Music and a\tb joined
                    // by real tabs. Escaping keeps a tab or line feed inside a value from
                    // splitting the answer. A null container is answered error.
                    aStream.WriteLineLf(container == null ? "error" : string.Join("\t", new string[] { "location" }.Concat(container.Location.Select(TcpServerQuery.Escape))), Encoding.UTF8);
                }

                aStream.ReadLine(read, Encoding.UTF8);
            };

            aStream.ReadLine(read, Encoding.UTF8);
        }

        private static IBrowseContainer Command(IBrowseSession aSession, string aLine)
        {
            // Splits at the first space only, so "down My Album" passes "My Album" as the value.
            // "up" needs a count that parses as uint; otherwise it gives null, which Process
            // answers with error.
            string[] split = aLine.Split(new char[] { ' ' }, 2);
            uint levels;

            switch (split[0])
            {
                case "home":
                    return aSession.Home();
                case "refresh":
                    return aSession.Refresh();
                case "up":
                    return split.Length == 2 && uint.TryParse(split[1], out levels) ? aSession.Up(levels) : null;
                case "down":
                    return split.Length == 2 ? aSession.Down(split[1]) : null;
                default:
                    return null;
            }
        }

        public void Dispose()
        {
            iServer.Dispose();
        }
    }
}
