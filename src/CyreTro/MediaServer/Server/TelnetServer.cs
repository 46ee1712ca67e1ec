using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Listens on loopback at the port kept in &lt;dataRoot&gt;/Shell/settings and runs one session
    /// per connection, each on its own thread. Dispose stops listening and closes every open
    /// connection, which ends its session.
    /// </summary>
    public class TelnetServer : IDisposable
    {
        /// <summary>
        /// A connection's stream that drops a write once the client has closed the connection: a
        /// session may write on the watchable thread, where the exception would reach the host's
        /// error handler. The session ends when its read sees the connection end.
        /// </summary>
        private class SessionStream : NetworkStream
        {
            public SessionStream(Socket aSocket)
                : base(aSocket)
            {
            }

            public override void Write(byte[] aBuffer, int aOffset, int aSize)
            {
                try
                {
                    base.Write(aBuffer, aOffset, aSize);
                }
                catch (IOException)
                {
                }
            }
        }

        private const ushort kDefaultPort = 9112;

        private readonly ITelnetSessionFactory iFactory;
        private readonly TcpListener iListener;
        private readonly Thread iThread;
        private readonly List<TcpClient> iClients;

        public TelnetServer(string aDataRoot, IWatchableThread aWatchableThread, ITelnetSessionFactory aFactory)
        {
            iFactory = aFactory;
            iClients = new List<TcpClient>();

            string folder = Path.Combine(aDataRoot, "Shell");
            Directory.CreateDirectory(folder);

            var settings = new WatchableSettingsFile(aWatchableThread, Path.Combine(folder, "settings"));
            var port = settings.AddSetting<ushort>("port",
                (text) => { ushort p; return ushort.TryParse(text, out p) ? p : kDefaultPort; },
                (p) => p.ToString(),
                (p) => p,
                () => kDefaultPort);
            settings.ReadSettings();

            iListener = new TcpListener(IPAddress.Loopback, port.CurrentValue);
            iThread = new Thread(Run);

            try
            {
                iListener.Start();
                iThread.Start();
            }
            catch (SocketException e)
            {
                Log.Write("shell", "Cannot listen on port {0}: {1}", port.CurrentValue, e.Message);
            }
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    TcpClient client = iListener.AcceptTcpClient();

                    lock (iClients)
                    {
                        iClients.Add(client);
                    }

                    var thread = new Thread(() => Process(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (SocketException)
            {
                // the listener has stopped
            }
        }

        private void Process(TcpClient aClient)
        {
            try
            {
                iFactory.Create(new SessionStream(aClient.Client)).Process();
            }
            finally
            {
                lock (iClients)
                {
                    iClients.Remove(aClient);
                }

                aClient.Close();
            }
        }

        public void Dispose()
        {
            iListener.Stop();

            if (iThread.IsAlive)
            {
                iThread.Join();
            }

            lock (iClients)
            {
                foreach (TcpClient client in iClients)
                {
                    client.Close();
                }
            }
        }
    }

    /// <summary>
    /// Runs a media shell over each connection's stream until its input ends or it exits.
    /// </summary>
    public class MediaShellTelnetSessionFactory : ITelnetSessionFactory
    {
        private class Session : ITelnetSession
        {
            private readonly IMediaShellFactory iShellFactory;
            private readonly NetworkStream iStream;

            public Session(IMediaShellFactory aShellFactory, NetworkStream aStream)
            {
                iShellFactory = aShellFactory;
                iStream = aStream;
            }

            public void Process()
            {
                var reader = new StreamReader(iStream);
                var writer = new StreamWriter(iStream);
                writer.AutoFlush = true;

                using (IMediaShell shell = iShellFactory.CreateMediaShell(reader, writer))
                {
                    shell.Run();
                }
            }
        }

        private readonly IMediaShellFactory iShellFactory;

        public MediaShellTelnetSessionFactory(IMediaShellFactory aShellFactory)
        {
            iShellFactory = aShellFactory;
        }

        public ITelnetSession Create(NetworkStream aStream)
        {
            return new Session(iShellFactory, aStream);
        }
    }
}
