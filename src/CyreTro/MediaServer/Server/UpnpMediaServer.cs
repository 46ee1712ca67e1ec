/*
 * Publishes a UPnP MediaServer device whose description comes from constructor arguments and a
 * settings store in its own data folder, with playlist manager, content directory and connection
 * manager services attached before the device is wrapped for later changes. It watches the HTTP
 * port and the adapter address on the watchable thread, and each change rebuilds the address:port
 * endpoint given to the browsable and the playlist manager. Mutable state is guarded by iLock, and
 * a watchdog exists only while the device is enabled, an address is known and no shutdown has been
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;
using CyreTro.Http;
using CyreTro.Os;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Watches two kinds of value: the IWatcher&lt;string&gt; callbacks receive the HTTP port and
    /// the IWatcher&lt;IAdapterAddress&gt; callbacks receive the adapter address, so the ItemOpen,
    /// ItemUpdate and ItemClose overloads are told apart by their value type.
    /// </summary>
    public class UpnpMediaServer : IDisposable, IWatcher<IAdapterAddress>, IWatcher<string>
    {
        private readonly string iDataRoot;
        private readonly IHttpResourceLocator iResourceLocator;
        private readonly IIconInfo iIconInfo;
        private readonly IAdapterAddressProvider iAdapterAddressProvider;
        private readonly IWatchableThread iWatchableThread;
        private readonly IWatchable<string> iWatchableHttpPort;
        private readonly Watchable<string> iWatchableFriendlyName;
        private readonly IBrowsable iBrowsable;
        private readonly IPlaylistManager iPlaylistManager;
        private readonly string iManufacturer;
        private readonly string iManufacturerUrl;
        private readonly string iModel;
        private readonly string iModelUrl;
        private readonly string iPresentationUrl;
        private readonly string iMachine;
        private readonly Settings iSettings;
        /// <summary>
        /// Guards iAddress, iHttpPort, iEnabled, iWatchdog and iShutdownRequested, and serialises
        /// changes to iDevice, because watcher callbacks, the Enabled setter and Dispose can run on
        /// different threads.
        /// </summary>
        private readonly object iLock;
        /// <summary>
        /// Null until the first address callback, and null again whenever the adapter reports no
        /// address; a null value clears the published endpoint and stops the watchdog.
        /// </summary>
        private IPAddress iAddress;
        private string iHttpPort;
        /// <summary>
        /// Read once from settings and used for the browsable, the device, the icon list and the
        /// watchdog, so it stays fixed for the life of this object.
        /// </summary>
        private string iUdn;
        private readonly IResourceManager iResourceManager;
        private readonly ModifiableDvDevice iDevice;
        private readonly UpnpBrowsable iUpnpBrowsable;
        private readonly ProviderPlaylistManager iProviderPlaylistManager;
        private readonly ProviderContentDirectory iProviderContentDirectory;
        private readonly ProviderConnectionManager iProviderConnectionManager;
        private bool iEnabled;
        /// <summary>
        /// Non-null only while UpdateWatchdogLocked finds all of its conditions true.
        /// </summary>
        private UpnpWatchdog iWatchdog;
        /// <summary>
        /// Set in Dispose and never cleared, so once it is true UpdateWatchdogLocked can no longer
        /// create a watchdog.
        /// </summary>
        private bool iShutdownRequested;

        public UpnpMediaServer(string aDataRoot, IWatchableThread aWatchableThread,
                               IHttpResourceLocator aResourceLocator, IIconInfo aIconInfo,
                               IAdapterAddressProvider aAdapterAddressProvider, IWatchable<string> aWatchableHttpPort, IWatchable<string> aWatchableQueryPort,
                               IWatchable<string> aWatchableBrowsePort, ITagManager aTagManager, IBrowsable aBrowsable, IPlaylistManager aPlaylistManager,
                               string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, string aPresentationUrl)
        {
            // The subfolder is created when it is missing, because the Settings store below is
            // given this path.
            iDataRoot = Path.Combine(aDataRoot, "UpnpMediaServer");
            if (!Directory.Exists(iDataRoot))
            {
                Directory.CreateDirectory(iDataRoot);
            }
            iResourceLocator = aResourceLocator;
            iIconInfo = aIconInfo;
            iAdapterAddressProvider = aAdapterAddressProvider;
            iWatchableThread = aWatchableThread;
            iWatchableHttpPort = aWatchableHttpPort;
            iBrowsable = aBrowsable;
            iPlaylistManager = aPlaylistManager;
            iManufacturer = aManufacturer;
            iManufacturerUrl = aManufacturerUrl;
            iModel = aModel;
            iModelUrl = aModelUrl;
            iPresentationUrl = aPresentationUrl;

            iMachine = SafeEnvironment.MachineName;

            // CreateDefaultSettings runs only after iManufacturer and iModel are assigned, because
            // the default udn is derived from them; iMachine is set before this line for the same
            // reason, as ExpandFriendlyName reads it.
            iSettings = new Settings(iDataRoot, CreateDefaultSettings());
            iLock = new object();

            iUdn = iSettings["udn"];

            iUpnpBrowsable = new UpnpBrowsable(iUdn, null, iBrowsable);

            // Order matters for the endpoint: the port's ItemOpen only stores iHttpPort without
            // republishing, while the address callbacks join iAddress with iHttpPort, so the port
            // watcher is added before the address watcher.
            iWatchableThread.Execute(() => {
                iWatchableHttpPort.AddWatcher(this);
                        iAdapterAddressProvider.AdapterAddress.AddWatcher(this);
            } );

            // An empty stored name expands to the default built from the manufacturer, model and
            // machine name, e.g. "Maker", "Box" and "HOST" give "Maker Box [HOST]".
            string friendlyName = ExpandFriendlyName(iSettings["friendly-name"]);
            iWatchableFriendlyName = new Watchable<string>(aWatchableThread, "friendly-name", friendlyName);
            iPlaylistManager.Name = friendlyName;

            lock (iLock)
            {
                iResourceManager = new ResourceManagerAdapter(iResourceLocator);

                DvDeviceStandard dev = new DvDeviceStandard(iUdn, iResourceManager);
                StringBuilder builder = new StringBuilder();
                // Both DLNA elements are concatenated into one string and published as the
                // device's XML extension below.
                builder.Append("<dlna:X_DLNADOC xmlns:dlna=\"urn:schemas-dlna-org:device-1-0\">DMS-1.50</dlna:X_DLNADOC>");
                builder.Append(@"<dlna:X_DLNACAP xmlns:dlna=""urn:schemas-dlna-org:device-1-0"">av-upload,image-upload,audio-upload</dlna:X_DLNACAP>");
                dev.SetAttribute("Upnp.Domain", "upnp.org");
                dev.SetAttribute("Upnp.Type", "MediaServer");
                dev.SetAttribute("Upnp.Version", "1");
                dev.SetAttribute("Upnp.FriendlyName", friendlyName);
                dev.SetAttribute("Upnp.Manufacturer", iManufacturer);
                dev.SetAttribute("Upnp.ManufacturerUrl", iManufacturerUrl);
                dev.SetAttribute("Upnp.ModelName", iModel);
                dev.SetAttribute("Upnp.ModelUrl", iModelUrl);
                dev.SetAttribute("Upnp.IconList", iIconInfo.Xml(iUdn));
                dev.SetAttribute("Upnp.DeviceXmlExtension", builder.ToString());
                if (iPresentationUrl != null)
                {
                    Uri uri = new Uri(aPresentationUrl);
                    dev.SetAttribute("Upnp.PresentationUrl", ":" + uri.Port + uri.PathAndQuery);
                }

                // The three services attach to the raw device before it is wrapped; after
                // wrapping, attribute changes go through iDevice.Modify.
                iProviderPlaylistManager = new ProviderPlaylistManager(dev, iPlaylistManager);
                iProviderContentDirectory = new ProviderContentDirectory(dev, iUpnpBrowsable);
                iProviderConnectionManager = new ProviderConnectionManager(dev);

                iDevice = new ModifiableDvDevice(dev);
                // The device starts disabled and is only enabled when Enabled is set to true.
                iEnabled = false;
            }
        }

        /// <summary>
        /// Stores the raw name, so an empty string resets the device to the expanded default; the
        /// device attribute, the playlist manager name and the FriendlyName watchable are then
        /// updated together under iLock.
        /// </summary>
        public void SetFriendlyName(string aName)
        {
            if (aName == null)
            {
                throw new ArgumentNullException("aName");
            }
            lock (iLock)
            {
                iSettings["friendly-name"] = aName;
                string friendlyName = ExpandFriendlyName(aName);
                iDevice.Modify(device => {
                    device.SetAttribute("Upnp.FriendlyName", friendlyName);
                } );
                iPlaylistManager.Name = friendlyName;
                iWatchableFriendlyName.Update(friendlyName);
            }
        }

        /// <summary>
        /// Null and empty both select the default name; any other value is returned unchanged.
        /// </summary>
        private string ExpandFriendlyName(string aValue)
        {
            if (string.IsNullOrEmpty(aValue))
            {
                return (iManufacturer + " " + iModel + " [" + iMachine + "]");
            }
            return aValue;
        }

        public IWatchable<string> FriendlyName
        {
            get {
                return iWatchableFriendlyName;
            }
        }

        private IDictionary<string, string> CreateDefaultSettings()
        {
            Dictionary<string, string> defaults = new Dictionary<string, string>();
            defaults["udn"] = CreateUdn(iManufacturer, iModel);
            defaults["friendly-name"] = "";
            return defaults;
        }

        /// <summary>
        /// The random number makes the hashed input differ on each call, so two servers with the
        /// same manufacturer and model do not share a udn, e.g. "Maker-Box-12345" is hashed to give
        /// the udn text.
        /// </summary>
        private string CreateUdn(string aManufacturer, string aModel)
        {
            string input = string.Format("{0}-{1}-{2}", aManufacturer, aModel, new Random().Next());
            IHash hash = new Hash(Encoding.UTF8.GetBytes(input));
            return hash.ToString();
        }

        public string Udn
        {
            get {
                return iUdn;
            }
        }

        /// <summary>
        /// Setting the current value again does nothing, and the get also takes iLock so it reads a
        /// consistent value.
        /// </summary>
        public bool Enabled
        {
            get {
                lock (iLock)
                {
                    return (iEnabled);
                }
            }
            set {
                lock (iLock)
                {
                    if (iEnabled != value)
                    {
                        iEnabled = value;
                        // The watchdog is started after the device is enabled and stopped before
                        // it is disabled, so it never exists while the device is disabled.
                        if (iEnabled)
                        {
                            iDevice.Enable();
                            UpdateWatchdogLocked();
                        }
                        else
                        {
                            UpdateWatchdogLocked();
                            iDevice.Disable();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Must be called with iLock held, and is idempotent; for example, while enabled with no
        /// address there is no watchdog, and one is created when an address arrives. If any of the
        /// three conditions fails, an existing watchdog is disposed.
        /// </summary>
        private void UpdateWatchdogLocked()
        {
            bool watchdogEnabled = iEnabled && iAddress != null && !iShutdownRequested;
            if (watchdogEnabled && iWatchdog == null)
            {
                iWatchdog = new UpnpWatchdog(iUdn);
            }
            if (!watchdogEnabled && iWatchdog != null)
            {
                iWatchdog.Dispose();
                iWatchdog = null;
            }
        }

        /// <summary>
        /// Builds the endpoint as the address text, a colon and iHttpPort; if no port has arrived
        /// yet, the null port concatenates as empty, leaving a trailing colon. A null address
        /// clears the endpoint on both consumers, and the watchdog is then re-evaluated because it
        /// depends on iAddress.
        /// </summary>
        private void UpdateUpnpBrowsableLocked()
        {
            if (iAddress != null)
            {
                string endpoint = iAddress.ToString() + ":" + iHttpPort;
                iUpnpBrowsable.SetHttpServerEndpoint(endpoint);
                iPlaylistManager.SetHttpServerEndpoint(endpoint);
            }
            else
            {
                iUpnpBrowsable.SetHttpServerEndpoint(null);
                iPlaylistManager.SetHttpServerEndpoint(null);
            }
            UpdateWatchdogLocked();
        }

        public IUpnpBrowsable UpnpBrowsable
        {
            get {
                return iUpnpBrowsable;
            }
        }

        /// <summary>
        /// Only records the port; the endpoint is rebuilt by the next address callback or port
        /// update.
        /// </summary>
        public void ItemOpen(string aId, string aValue)
        {
            lock (iLock)
            {
                iHttpPort = aValue;
            }
        }

        public void ItemUpdate(string aId, string aValue, string aPrevious)
        {
            lock (iLock)
            {
                iHttpPort = aValue;
                // A port change alters the endpoint, so it is republished at once.
                UpdateUpnpBrowsableLocked();
                // The presentation page is the configured one (the host's own page and port), so
                // it is published again as it is, and only when one was configured.
                if (iPresentationUrl != null)
                {
                    Uri uri = new Uri(iPresentationUrl);
                    iDevice.Modify((device) => {
                        device.SetAttribute("Upnp.PresentationUrl", ":" + uri.Port + uri.PathAndQuery);
                    } );
                }
            }
        }

        public void ItemClose(string aId, string aValue)
        {
        }

        /// <summary>
        /// Address may be null, which clears the endpoint and stops the watchdog through
        /// UpdateUpnpBrowsableLocked.
        /// </summary>
        public void ItemOpen(string aId, IAdapterAddress aValue)
        {
            lock (iLock)
            {
                iAddress = aValue.Address;
                UpdateUpnpBrowsableLocked();
            }
        }

        public void ItemUpdate(string aId, IAdapterAddress aValue, IAdapterAddress aPrevious)
        {
            lock (iLock)
            {
                iAddress = aValue.Address;
                UpdateUpnpBrowsableLocked();
            }
        }

        public void ItemClose(string aId, IAdapterAddress aValue)
        {
        }

        /// <summary>
        /// The shutdown flag is set first under iLock, so an address callback that arrives before
        /// the watchers are removed cannot create a new watchdog. Removing the watchers and
        /// disposing the watchdog are posted to the watchable thread, the same thread the watchers
        /// were added on.
        /// </summary>
        public void Dispose()
        {
            lock (iLock)
            {
                iShutdownRequested = true;
            }
            iWatchableThread.Execute(()=> {
                iWatchableHttpPort.RemoveWatcher(this);
                iAdapterAddressProvider.AdapterAddress.RemoveWatcher(this);
                lock (iLock)
                {
                    if (iWatchdog != null)
                    {
                        iWatchdog.Dispose();
                        iWatchdog = null;
                    }
                }
            } );
            // No call to iResourceManager.Dispose() required - iDevice.Dispose() makes it.
            iDevice.Dispose().Wait();
            iProviderPlaylistManager.Dispose();
            iProviderContentDirectory.Dispose();
            iProviderConnectionManager.Dispose();
        }
    }
}
