using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    /// <summary>
    /// The host of the apps. All apps and tabs share the handler's one watchable thread; apps are
    /// created and disposed on it. Open starts the web server of the apps' settings pages on this
    /// machine's loopback address at kHttpPort.
    /// </summary>
    public class Framework : IWatchableThread, IDisposable
    {
        /// <summary>
        /// Port of the settings pages: http://localhost:9180/os/res/{app id}/index.html
        /// </summary>
        public const int kHttpPort = 9180;
        private const int kMaxConnections = 64;

        private readonly string iDataRoot;
        private readonly string iAppRoot;
        private readonly Handler iHandler;
        private readonly WatchableOrdered<IWatchable<IUser>> iUsers;
        private readonly LogManager iLogManager;
        private readonly XappManager iXappManager;
        private AppManager iAppManager;
        private HttpServer iHttpServer;

        public Framework(string aDataRoot, string aAppRoot, Handler aHandler)
        {
            iDataRoot = aDataRoot;
            iAppRoot = aAppRoot;
            iHandler = aHandler;
            iUsers = new WatchableOrdered<IWatchable<IUser>>(this);
            iLogManager = new LogManager(aDataRoot);
            iXappManager = new XappManager(this, aAppRoot);
            Execute(() => iAppManager = new AppManager(this, iXappManager));
        }

        public string DataRoot { get { return iDataRoot; } }

        public string AppRoot { get { return iAppRoot; } }

        public int HttpPort { get { return kHttpPort; } }

        public IWatchableOrdered<IWatchable<IUser>> Users { get { return iUsers; } }

        public IHostServices HostServices { get { return iHandler.HostServices; } }

        /// <summary>
        /// Creates the app on the watchable thread and returns its id.
        /// </summary>
        public string InstallFactory(IAppFactory aAppFactory)
        {
            string id = null;
            Execute(() => id = iAppManager.InstallFactory(aAppFactory));
            return id;
        }

        public void Open()
        {
            iHttpServer = new HttpServer(IPAddress.Loopback, kHttpPort, kMaxConnections);
            iHttpServer.AddHttpHandler("os", iXappManager.Handle);
        }

        // The handler offers no network, so there is no media network or media server here.

        public bool SupportsMediaNetwork { get { return false; } }

        public IWatchable<IEnumerable<ISubnet>> MediaNetworkSubnets { get { return null; } }

        public bool SupportsMediaServer { get { return false; } }

        public IWatchable<string> MediaServerName { get { return null; } }

        public void SetMediaServerName(string aValue)
        {
        }

        public IEnumerable<IPort> MediaServerPorts { get { return new IPort[0]; } }

        public string GetMediaServerUri(IEnumerable<string> aPath)
        {
            return null;
        }

        public void StartMediaServer(IBrowsable aBrowsable, Func<CyreTro.Os.App.IHttpRequest, Task> aHandler, AppHandler aAppHandler)
        {
        }

        public void StopMediaServer()
        {
        }

        public void AddMediaEndpoint(string aId, string aUri)
        {
        }

        public void RemoveMediaEndpoint(string aId)
        {
        }

        public void Schedule(Action aAction)
        {
            iHandler.Schedule(aAction);
        }

        public void Execute(Action aAction)
        {
            iHandler.Execute(aAction);
        }

        public void Assert()
        {
            iHandler.Assert();
        }

        /// <summary>
        /// Disposes the apps on the watchable thread, stops the web server, then drains the thread.
        /// </summary>
        public void Dispose()
        {
            Execute(() => iAppManager.Dispose());

            if (iHttpServer != null) {
                iHttpServer.Dispose();
            }

            iLogManager.Dispose();
            iUsers.Dispose();
            iHandler.Dispose();
        }
    }
}
