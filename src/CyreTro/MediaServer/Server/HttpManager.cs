/*
 * The constructor creates the Http folder and loads the port setting. Open starts two watchers
 * that both call Listen, one for the port and one for the adapter address. Listen disposes every
 * server and builds new ones for each address, registering all known handlers on each. The handler
 * dictionary and the server list share iLock, so a handler added before or after Open, or during a
 * rebuild, reaches every server. Dispose stops the watchers, then the servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The media HTTP server. Once opened it listens on loopback and on the adapter's address, at
    /// the port kept in Http/settings, and moves when either changes. Handlers are keyed by the
    /// first path segment.
    /// </summary>
    public class HttpManager : IHttpManager, IDisposable
    {
        private const string kDefaultPort = "9000";
        private const int kMaxConnections = 10;

        private readonly IAdapterAddressProvider iAdapterAddressProvider;
        private readonly WatchableSetting<string> iPort;
        private readonly Dictionary<string, Func<IHttpEnvironment, Task>> iHandlers;
        private readonly List<HttpServer> iServers;
        private readonly object iLock;
        private Watcher<string> iPortWatcher;
        private Watcher<IAdapterAddress> iAddressWatcher;

        public HttpManager(string aDataRoot, IWatchableThread aWatchableThread, IAdapterAddressProvider aAdapterAddressProvider)
        {
            iAdapterAddressProvider = aAdapterAddressProvider;
            iHandlers = new Dictionary<string, Func<IHttpEnvironment, Task>>();
            iServers = new List<HttpServer>();
            iLock = new object();

            string folder = Path.Combine(aDataRoot, "Http");
            Directory.CreateDirectory(folder);

            var settings = new WatchableSettingsFile(aWatchableThread, Path.Combine(folder, "settings"));
            // The first converter turns stored text that is not a port into 9000. Together with
            // SetHttpPort's check, this keeps the setting parseable by Listen's int.Parse.
            iPort = settings.AddSetting<string>("port", aValue => IsPort(aValue) ? aValue : kDefaultPort, aValue => aValue, aValue => aValue, () => kDefaultPort);
            settings.ReadSettings();
        }

        public IWatchable<string> HttpPort
        {
            get { return iPort.Watchable; }
        }

        /// <summary>
        /// Text that is not a port number from 1 to 65535 is ignored.
        /// </summary>
        public void SetHttpPort(string aValue)
        {
            if (IsPort(aValue))
            {
                iPort.Set(aValue);
            }
        }

        public void AddHttpHandler(string aPath, Func<IHttpEnvironment, Task> aHandler)
        {
            lock (iLock)
            {
                // Adding a path that is already registered replaces its handler, both here and on
                // each running server.
                iHandlers[aPath] = aHandler;
                // Running servers get the handler now, and servers built later get it from
                // iHandlers in Listen.
                iServers.ForEach(server => server.AddHttpHandler(aPath, aHandler));
            }
        }

        public void RemoveHttpHandler(string aPath)
        {
            lock (iLock)
            {
                iHandlers.Remove(aPath);
                iServers.ForEach(server => server.RemoveHttpHandler(aPath));
            }
        }

        public void Open()
        {
            // Both lambdas ignore their arguments, because Listen reads the current port and
            // address itself.
            iPortWatcher = new Watcher<string>(aPort => Listen(), (aPort, aPrevious) => Listen());
            iPortWatcher.Watch(iPort.Watchable);
            iAddressWatcher = new Watcher<IAdapterAddress>(aAddress => Listen(), (aAddress, aPrevious) => Listen());
            iAddressWatcher.Watch(iAdapterAddressProvider.AdapterAddress);
        }

        public void Dispose()
        {
            // Open sets both watchers together, so a null port watcher means Open never ran and
            // neither watcher exists.
            if (iPortWatcher != null)
            {
                iPortWatcher.Dispose();
                iAddressWatcher.Dispose();
            }

            lock (iLock)
            {
                // Disposing under the lock keeps a concurrent Listen from adding servers to the
                // list while it is being cleared.
                iServers.ForEach(server => server.Dispose());
                iServers.Clear();
            }
        }

        private static bool IsPort(string aValue)
        {
            ushort port;
            // ushort parsing limits the value to 0–65535, so "65536", "-1" or "abc" fail, and the
            // port > 0 test rules out 0.
            return ushort.TryParse(aValue, out port) && port > 0;
        }

        /// <summary>
        /// Runs on the watchable thread, from the watchers.
        /// </summary>
        private void Listen()
        {
            int port = int.Parse(iPort.Watchable.Value);
            IAdapterAddress adapter = iAdapterAddressProvider.AdapterAddress.Value;

            // Loopback is always served. The adapter address is added only when it is known and
            // not itself loopback, which avoids a second server on the same endpoint.
            var addresses = new List<IPAddress>() { IPAddress.Loopback };
            if (adapter.Address != null && !IPAddress.IsLoopback(adapter.Address))
            {
                addresses.Add(adapter.Address);
            }

            lock (iLock)
            {
                // Every port or address change tears down all servers and opens fresh ones, even
                // when only one of the two values changed.
                iServers.ForEach(server => server.Dispose());
                iServers.Clear();

                foreach (IPAddress address in addresses)
                {
                    // Each server, one per address, allows up to kMaxConnections (10) connections.
                    var server = new HttpServer(address, port, kMaxConnections);
                    foreach (KeyValuePair<string, Func<IHttpEnvironment, Task>> handler in iHandlers)
                    {
                        server.AddHttpHandler(handler.Key, handler.Value);
                    }
                    iServers.Add(server);
                }
            }
        }
    }
}
