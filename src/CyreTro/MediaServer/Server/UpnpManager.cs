/*
 * Tracks the machine's IPv4 subnets and which one UPnP uses. Refresh runs on the watchable thread
 * at construction and after each SetUpnpSubnet. It lists subnets through FindSubnets and picks the
 * stored choice, or else loopback. It then aligns iSubnets and the ordered UpnpSubnets: entries no
 * longer found are removed and disposed, new ones are appended, and changed ones are updated.
 * Last, it publishes a new Adapter only when the chosen address differs, which TcpServerPort
 * reacts to by restarting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Lists this machine's IPv4 subnets, keeps the chosen one in &lt;dataRoot&gt;/UpnpManager/settings
    /// and publishes the address this machine has on it. With no choice, or a choice that is not
    /// present, the loopback subnet is used. The list is read at start and when a subnet is chosen.
    /// All changes run on the watchable thread.
    /// </summary>
    public class UpnpManager : IUpnpManager, IAdapterAddressProvider, IDisposable
    {
        private const string kLoopbackId = "127.0.0.0";

        private readonly IWatchableThread iWatchableThread;
        private readonly Settings iSettings;
        private readonly WatchableOrdered<IWatchable<ISubnetStatus>> iUpnpSubnets;
        /// <summary>
        /// Keyed by subnet Id; holds the same watchables as iUpnpSubnets, so each can be found,
        /// updated or removed by Id.
        /// </summary>
        private readonly Dictionary<string, Watchable<ISubnetStatus>> iSubnets;
        private readonly Watchable<IAdapterAddress> iAdapterAddress;

        public UpnpManager(string aDataRoot, IWatchableThread aWatchableThread, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl)
        {
            string dataRoot = Path.Combine(aDataRoot, "UpnpManager");
            Directory.CreateDirectory(dataRoot);
            // An Id is never empty, so the empty initial setting matches nothing and loopback is
            // chosen.
            iSettings = new Settings(dataRoot, new Dictionary<string, string> { { "subnet", "" } });
            iWatchableThread = aWatchableThread;
            iUpnpSubnets = new WatchableOrdered<IWatchable<ISubnetStatus>>(aWatchableThread);
            iSubnets = new Dictionary<string, Watchable<ISubnetStatus>>();
            // Starts as an Adapter holding a null address rather than as null, so Value.Address
            // can always be read.
            iAdapterAddress = new Watchable<IAdapterAddress>(aWatchableThread, "adapter-address", new Adapter(null));
            iWatchableThread.Execute(Refresh);
        }

        public IWatchableOrdered<IWatchable<ISubnetStatus>> UpnpSubnets
        {
            get { return iUpnpSubnets; }
        }

        /// <summary>
        /// Never holds null; its Address is null while no subnet can be used.
        /// </summary>
        public IWatchable<IAdapterAddress> AdapterAddress
        {
            get { return iAdapterAddress; }
        }

        public void SetUpnpSubnet(string aId)
        {
            iWatchableThread.Execute(() =>
            {
                // Stored even when the subnet is absent; it is picked by any later Refresh that
                // finds it.
                iSettings["subnet"] = aId;
                Refresh();
            });
        }

        private void Refresh()
        {
            List<SubnetDescription> subnets = FindSubnets();
            SubnetDescription chosen = subnets.FirstOrDefault(s => s.Id == iSettings["subnet"]) ?? subnets.FirstOrDefault(s => s.Id == kLoopbackId);

            // ToList copies the keys to drop, since iSubnets is changed inside the loop.
            foreach (string id in iSubnets.Keys.Where(id => subnets.All(s => s.Id != id)).ToList())
            {
                iUpnpSubnets.Remove(iSubnets[id]);
                iSubnets[id].Dispose();
                iSubnets.Remove(id);
            }
            foreach (SubnetDescription subnet in subnets)
            {
                SubnetStatus status = new SubnetStatus(subnet.AdapterName + " (" + subnet.Id + ")", subnet == chosen);
                Watchable<ISubnetStatus> watchable;
                if (!iSubnets.TryGetValue(subnet.Id, out watchable))
                {
                    watchable = new Watchable<ISubnetStatus>(iUpnpSubnets.WatchableThread, subnet.Id, status);
                    iSubnets.Add(subnet.Id, watchable);
                    // Appended at index equal to the current count, so existing entries keep their
                    // positions.
                    iUpnpSubnets.Add(watchable, (uint)iUpnpSubnets.Values.Count());
                }
                else if (watchable.Value.Name != status.Name || watchable.Value.Active != status.Active)
                {
                    // Updated only on a real change of name or active state, so watchers are not
                    // told of an identical status.
                    watchable.Update(status);
                }
            }

            IPAddress address = chosen == null ? null : chosen.IpAddress;
            // object.Equals compares IPAddress by value and treats two nulls as equal, so an
            // unchanged address publishes nothing.
            if (!object.Equals(address, iAdapterAddress.Value.Address))
            {
                iAdapterAddress.Update(new Adapter(address));
            }
        }

        /// <summary>
        /// One entry per IPv4 subnet of an adapter that is up, the first adapter winning.
        /// </summary>
        private static List<SubnetDescription> FindSubnets()
        {
            List<SubnetDescription> subnets = new List<SubnetDescription>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only Down is skipped; adapters in any other state, such as Unknown, are still
                // listed.
                if (adapter.OperationalStatus == OperationalStatus.Down)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses, since the subnet arithmetic packs four bytes.
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    SubnetDescription subnet = new SubnetDescription(adapter.Name, info.Address, info.IPv4Mask);
                    // When two adapters give the same Id, the first adapter's entry is kept.
                    if (subnets.All(s => s.Id != subnet.Id))
                    {
                        subnets.Add(subnet);
                    }
                }
            }
            return subnets;
        }

        public void Dispose()
        {
            iUpnpSubnets.Dispose();
            foreach (Watchable<ISubnetStatus> watchable in iSubnets.Values)
            {
                watchable.Dispose();
            }
            iAdapterAddress.Dispose();
        }

        private class SubnetDescription : ISubnetDescription
        {
            public SubnetDescription(string aAdapterName, IPAddress aAddress, IPAddress aMask)
            {
                AdapterName = aAdapterName;
                IpAddress = aAddress;
                Address = Pack(aAddress);
                // Mono can report no mask for an adapter; the address then stands alone.
                Subnet = Address & (aMask == null ? uint.MaxValue : Pack(aMask));
                Id = new IPAddress(new[] { (byte)(Subnet >> 24), (byte)(Subnet >> 16), (byte)(Subnet >> 8), (byte)Subnet }).ToString();
            }

            private static uint Pack(IPAddress aAddress)
            {
                byte[] b = aAddress.GetAddressBytes();
                return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
            }

            public uint Subnet { get; private set; }
            public uint Address { get; private set; }
            public string AdapterName { get; private set; }
            public string Id { get; private set; }
            public IPAddress IpAddress { get; private set; }
        }

        private class SubnetStatus : ISubnetStatus
        {
            public SubnetStatus(string aName, bool aActive)
            {
                Name = aName;
                Active = aActive;
            }

            public string Name { get; private set; }
            public bool Active { get; private set; }
        }

        private class Adapter : IAdapterAddress
        {
            public Adapter(IPAddress aAddress)
            {
                Address = aAddress;
            }

            public IPAddress Address { get; private set; }
        }
    }
}
