/*
 * Publishes a ConnectionManager:1 service that reports fixed values: the source protocol list, an
 * empty sink list and the single connection id 0. No action changes state; each answer is either a
 * constant or a check on the connection id.
 */
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The ConnectionManager:1 service of a server with no connection setup: one connection, 0.
    /// </summary>
    public class ProviderConnectionManager : DvProvider
    {
        /// <summary>
        /// The audio types DidlWriter writes, and artwork.
        /// </summary>
        private const string kSourceProtocolInfo = "http-get:*:audio/x-mpeg:*,http-get:*:audio/x-ms-wma:*,http-get:*:audio/x-ogg:*,http-get:*:audio/x-m4a:*,http-get:*:audio/x-flac:*,http-get:*:image/jpeg:*";

        public ProviderConnectionManager(DvDeviceStandard aDevice)
            : base(aDevice, "upnp.org", "ConnectionManager", 1)
        {
            SetProperty("SourceProtocolInfo", kSourceProtocolInfo);
            SetProperty("SinkProtocolInfo", "");
            SetProperty("CurrentConnectionIDs", "0");
            // GetProtocolInfo returns the same source list as the evented property, and an empty
            // sink.
            EnableAction("GetProtocolInfo", new string[0], new[] { "Source", "Sink" }, a => new[] { kSourceProtocolInfo, "" });
            EnableAction("GetCurrentConnectionIDs", new string[0], new[] { "ConnectionIDs" }, a => new[] { "0" });
            EnableAction("GetCurrentConnectionInfo", new[] { "ConnectionID" },
                new[] { "RcsID", "AVTransportID", "ProtocolInfo", "PeerConnectionManager", "PeerConnectionID", "Direction", "Status" },
                GetCurrentConnectionInfo);
        }

        private string[] GetCurrentConnectionInfo(string[] aArgs)
        {
            // Only the exact text "0" passes; "00" or " 0" get error 706. The output gives -1 for
            // the unused ids and reports an output connection with status OK.
            if (aArgs[0] != "0")
            {
                throw new ActionError(706, "Invalid connection reference");
            }
            return new[] { "-1", "-1", "", "", "-1", "Output", "OK" };
        }
    }
}
