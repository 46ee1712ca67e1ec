/*
 * Lists UPnP subnets as ordered, watchable statuses and selects one by its id string.
 */
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface IUpnpManager
    {
        IWatchableOrdered<IWatchable<ISubnetStatus>> UpnpSubnets { get; }
        void SetUpnpSubnet(string aId);
    }
}
