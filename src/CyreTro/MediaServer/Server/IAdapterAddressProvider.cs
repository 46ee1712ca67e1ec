using System.Net;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface IAdapterAddress
    {
        /// <summary>
        /// Watched by UpnpMediaServer; each new value replaces the served endpoint.
        /// </summary>
        IPAddress Address { get; } // null if the adapter hasn't been assigned an address yet
    }

    public interface IAdapterAddressProvider
    {
        IWatchable<IAdapterAddress> AdapterAddress { get; }
    }
}
