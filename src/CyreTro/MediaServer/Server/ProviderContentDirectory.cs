/*
 * Publishes a ContentDirectory:1 service whose Browse action forwards to an IUpnpBrowsable. The
 * constructor registers the actions and subscribes to ContentsChanged, which refreshes the evented
 * SystemUpdateID; Dispose unsubscribes. Search and sort capabilities are reported as empty.
 */
using System;

using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The ContentDirectory:1 service over an IUpnpBrowsable. Browse only; no search or sort.
    /// </summary>
    public class ProviderContentDirectory : DvProvider
    {
        private readonly IUpnpBrowsable iBrowsable;

        public ProviderContentDirectory(DvDeviceStandard aDevice, IUpnpBrowsable aBrowsable)
            : base(aDevice, "upnp.org", "ContentDirectory", 1)
        {
            iBrowsable = aBrowsable;
            SetProperty("SystemUpdateID", iBrowsable.UpdateId.ToString());
            SetProperty("ContainerUpdateIDs", "");
            SetProperty("TransferIDs", "");
            EnableAction("GetSearchCapabilities", new string[0], new[] { "SearchCaps" }, a => new[] { "" });
            EnableAction("GetSortCapabilities", new string[0], new[] { "SortCaps" }, a => new[] { "" });
            EnableAction("GetSystemUpdateID", new string[0], new[] { "Id" }, a => new[] { iBrowsable.UpdateId.ToString() });
            EnableAction("Browse", new[] { "ObjectID", "BrowseFlag", "Filter", "StartingIndex", "RequestedCount", "SortCriteria" },
                new[] { "Result", "NumberReturned", "TotalMatches", "UpdateID" }, Browse);
            iBrowsable.ContentsChanged += ContentsChanged;
        }

        private string[] Browse(string[] aArgs)
        {
            uint index;
            uint count;
            // StartingIndex and RequestedCount must parse as uint even for BrowseMetadata, which
            // does not use them. Filter and SortCriteria are never read.
            if (!uint.TryParse(aArgs[3], out index) || !uint.TryParse(aArgs[4], out count))
            {
                throw new ActionError(402, "Invalid Args");
            }
            string result;
            // A metadata browse reports one returned and one total match; the Children call
            // overwrites both values.
            uint returned = 1;
            uint total = 1;
            uint updateId;
            switch (aArgs[1])
            {
                case "BrowseMetadata":
                    result = iBrowsable.Metadata(aArgs[0], out updateId);
                    break;
                case "BrowseDirectChildren":
                    result = iBrowsable.Children(aArgs[0], index, count, out total, out returned, out updateId);
                    break;
                default:
                    throw new ActionError(402, "Invalid Args");
            }
            // The browsable signals an unknown object id with null, which becomes error 701.
            if (result == null)
            {
                throw new ActionError(701, "No such object");
            }
            return new[] { result, returned.ToString(), total.ToString(), updateId.ToString() };
        }

        /// <summary>
        /// Runs when the browsable raises ContentsChanged and republishes its current UpdateId, so
        /// subscribers see the new SystemUpdateID.
        /// </summary>
        private void ContentsChanged(object aSender, EventArgs aArgs)
        {
            SetProperty("SystemUpdateID", iBrowsable.UpdateId.ToString());
        }

        public override void Dispose()
        {
            iBrowsable.ContentsChanged -= ContentsChanged;
        }
    }
}
