/*
 * Answers UPnP browse calls from an IBrowsable. Metadata and Children map the requested id, fetch
 * objects from the browsable and render them through DidlWriter as an XML fragment, paging
 * children by index and count. Each ContentsChanged from the browsable raises an update counter
 * under iLock and is passed on. Each answer returns the counter value read before the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Answers UPnP browse calls from an IBrowsable, writing DIDL-Lite with links on the current
    /// HTTP endpoint. The UPnP root id "0" is the browsable's root.
    /// </summary>
    public class UpnpBrowsable : IUpnpBrowsable
    {
        private readonly string iUdn;
        private readonly IBrowsable iBrowsable;
        private readonly object iLock;
        /// <summary>
        /// Volatile so a Didl call on another thread sees the latest value; each call reads it
        /// once, when it creates its DidlWriter.
        /// </summary>
        private volatile string iHttpServerEndpoint;
        /// <summary>
        /// Counts content changes and is touched only under iLock. It wraps to 0 after
        /// uint.MaxValue.
        /// </summary>
        private uint iUpdateId;

        public UpnpBrowsable(string aUdn, string aHttpServerEndpoint, IBrowsable aBrowsable)
        {
            iUdn = aUdn;
            iHttpServerEndpoint = aHttpServerEndpoint;
            iBrowsable = aBrowsable;
            iLock = new object();
            iBrowsable.ContentsChanged += BrowsableContentsChanged;
        }

        /// <summary>
        /// Null while the endpoint is unknown; DIDL is then written without links.
        /// </summary>
        public void SetHttpServerEndpoint(string aValue)
        {
            iHttpServerEndpoint = aValue;
        }

        public uint UpdateId
        {
            get
            {
                lock (iLock)
                {
                    return iUpdateId;
                }
            }
        }

        public string Metadata(string aId, out uint aUpdateId)
        {
            // Read before the browsable, so the id returned is never newer than the content
            // returned.
            aUpdateId = UpdateId;
            IBrowsableObject metadata = iBrowsable.Metadata(BrowsableId(aId));
            if (metadata == null)
            {
                return null;
            }
            return Didl(new IBrowsableObject[] { metadata });
        }

        public string Children(string aId, uint aIndex, uint aCount, out uint aTotal, out uint aReturned, out uint aUpdateId)
        {
            aUpdateId = UpdateId;
            aTotal = 0;
            aReturned = 0;
            IEnumerable<IBrowsableObject> children = iBrowsable.Children(BrowsableId(aId));
            if (children == null)
            {
                return null;
            }
            // Materialised once, so the same snapshot is both counted and paged.
            List<IBrowsableObject> all = children.ToList();
            IEnumerable<IBrowsableObject> page = all.Skip((int)aIndex);
            if (aCount != 0)
            {
                // With 10 children, index 8 and count 5 give items 8 and 9, so total is 10 and
                // returned is 2. Index 12 gives none. A count of 0 means all items from the index
                // on.
                page = page.Take((int)aCount);
            }
            List<IBrowsableObject> result = page.ToList();
            aTotal = (uint)all.Count;
            aReturned = (uint)result.Count;
            return Didl(result);
        }

        public event EventHandler<EventArgs> ContentsChanged;

        private static string BrowsableId(string aId)
        {
            // Both "0" and an empty id become null, the browsable's root; any other id passes
            // unchanged.
            if (aId == "0" || aId == "")
            {
                return null;
            }
            return aId;
        }

        private string Didl(IEnumerable<IBrowsableObject> aObjects)
        {
            StringBuilder builder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                // Disposing the writer flushes its buffered XML into the builder before the
                // builder is read.
                new DidlWriter(iUdn, iHttpServerEndpoint, writer).WriteDidl(aObjects);
            }
            return builder.ToString();
        }

        private void BrowsableContentsChanged(object aSender, EventArgs aArgs)
        {
            lock (iLock)
            {
                iUpdateId++;
            }
            // Copied to a local so a handler removed after the check cannot leave null to invoke.
            EventHandler<EventArgs> handler = ContentsChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
