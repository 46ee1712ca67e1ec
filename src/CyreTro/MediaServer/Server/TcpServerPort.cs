/*
 * Owns one listening TcpServer for a session handler. The port is kept as text in a settings file,
 * and the address comes from an adapter address watcher. When the address changes, or SetPort
 * stores a new port, Restart disposes any running server and starts a new one. Port follows this:
 * it holds the actual bound port after a start and null after a stop. Restart and Stop share
 * iServer and iAddress, so they are run on the watchable thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using CyreTro.Os.App;
using CyreTro.Tcp;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Keeps a TCP port in &lt;dataRoot&gt;/&lt;folder&gt;/settings and runs a TcpServer on that port
    /// at the adapter's address, restarting it when either changes. Port shows the port listened
    /// on (the one chosen by the system for 0), or null when not listening.
    /// </summary>
    public class TcpServerPort : IDisposable
    {
        /// <summary>
        /// Connection limit passed to each TcpServer that Restart starts.
        /// </summary>
        private const int kMaxConnections = 4;

        private readonly IWatchableThread iWatchableThread;
        private readonly ITcpSessionHandler iHandler;
        private readonly string iName;
        private readonly WatchableSettingsFile iSettingsFile;
        private readonly WatchableSetting<string> iSetting;
        private readonly Watchable<string> iPort;
        private readonly Watcher<IAdapterAddress> iAddressWatcher;

        private IPAddress iAddress;
        private TcpServer iServer;

        public TcpServerPort(string aDataRoot, string aName, uint aDefaultPort, IWatchableThread aWatchableThread,
            IAdapterAddressProvider aAdapterAddressProvider, ITcpSessionHandler aHandler)
        {
            iWatchableThread = aWatchableThread;
            iHandler = aHandler;
            iName = aName;

            string folder = Path.Combine(aDataRoot, aName);
            Directory.CreateDirectory(folder);

            iSettingsFile = new WatchableSettingsFile(aWatchableThread, Path.Combine(folder, "settings"));
            // Stored text that is not a 0–65535 number falls back to aDefaultPort. Valid text is
            // normalised by ParsePort, so "0080" becomes "80". "0" is accepted and lets the system
            // pick the port.
            iSetting = iSettingsFile.AddSetting<string>("port",
                (text) => ParsePort(text) ?? aDefaultPort.ToString(),
                (port) => port,
                (port) => port,
                () => aDefaultPort.ToString());
            // Read before the address watcher exists, so the first start already uses the stored
            // port.
            iSettingsFile.ReadSettings();

            // Starts null: nothing listens until an address arrives.
            iPort = new Watchable<string>(aWatchableThread, aName + "-port", null);
            iAddressWatcher = aAdapterAddressProvider.AdapterAddress.CreateWatcher((address) =>
            {
                // An Address of null makes Restart stop the server and not start another.
                iAddress = address.Address;
                Restart();
            });
        }

        public IWatchable<string> Port { get { return iPort; } }

        private static string ParsePort(string aText)
        {
            ushort port;
            return ushort.TryParse(aText, out port) ? port.ToString() : null;
        }

        /// <summary>
        /// Returns false for text that is not a port, or when the server cannot listen on it.
        /// </summary>
        public bool SetPort(string aValue)
        {
            string port = ParsePort(aValue);

            if (port == null)
            {
                return false;
            }

            bool listening = false;

            iWatchableThread.Execute(() =>
            {
                // The port is stored even if listening on it then fails.
                iSetting.Set(port);
                listening = Restart();
            });

            return listening;
        }

        /// <summary>
        /// Runs on the watchable thread.
        /// </summary>
        private bool Restart()
        {
            // Stopping first means a failed start leaves nothing listening and Port null.
            Stop();

            if (iAddress == null)
            {
                return false;
            }

            try
            {
                iServer = new TcpServer(iAddress, int.Parse(iSetting.CurrentValue), kMaxConnections, iHandler);
            }
            catch (SocketException e)
            {
                // A port already in use, for example, ends up here; the failure is logged and
                // returned as false, not thrown.
                Log.Write(iName, "Cannot listen on {0}:{1}: {2}", iAddress, iSetting.CurrentValue, e.Message);
                return false;
            }

            // Reads the bound endpoint rather than the setting, so a setting of 0 publishes the
            // port the system chose.
            iPort.Update(iServer.Endpoint.Port.ToString());
            return true;
        }

        private void Stop()
        {
            if (iServer != null)
            {
                iServer.Dispose();
                iServer = null;
                iPort.Update(null);
            }
        }

        public void Dispose()
        {
            // The watcher is released before Stop, and iPort is disposed last, after Stop has set
            // it to null.
            iAddressWatcher.Dispose();
            iWatchableThread.Execute(Stop);
            iPort.Dispose();
        }
    }
}
