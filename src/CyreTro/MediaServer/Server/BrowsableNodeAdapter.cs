/*
 * Wraps browsable nodes as the objects a browse returns, turning node-local ids into full ids
 * through the IBrowsableNodeHandler. BrowsableNodeAdapter is the per-node entry the manager
 * stores. Under the manager's lock it builds a BrowsableContainerAdapter for the node itself, and
 * for each child either a container adapter or a BrowsableDatumAdapter. Container children are
 * resolved through FindLocked, so only containers registered with the handler appear. Every
 * wrapper carries the update id of the node adapter that built it.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    class BrowsableDatumAdapter : IBrowsableDatum
    {
        private readonly IBrowsableNodeHandler iIdHandler;
        private readonly IBrowsableNode iNode;
        private readonly uint iUpdateId;
        private readonly IBrowsableNodeDatum iDatum;

        public BrowsableDatumAdapter(IBrowsableNodeHandler aIdHandler, IBrowsableNode aNode, uint aUpdateId, IBrowsableNodeDatum aDatum)
        {
            iIdHandler = aIdHandler;
            iNode = aNode;
            iUpdateId = aUpdateId;
            iDatum = aDatum;
        }

        public string Id
        {
            // Example: handler id "apps", node id "radio" and datum id "x1" give "apps/radio#x1".
            // BrowsableNodeManager.Metadata splits on '#' to find the datum again, so a datum id
            // must hold no '#' for that lookup to match.
            get { return iIdHandler.CreateFullId(iNode.Id) + '#' + iDatum.Id; }
        }

        public string ParentId
        {
            // A datum's parent is the full id of the node whose Children listed it.
            get { return iIdHandler.CreateFullId(iNode.Id); }
        }

        public uint UpdateId
        {
            get { return iUpdateId; }
        }

        public IEnumerable<IMetadatum> Metadata
        {
            get { return iDatum.Metadata; }
        }
    }

    class BrowsableContainerAdapter : IBrowsableContainer
    {
        private readonly IBrowsableNodeHandler iNodeHandler;
        private readonly IBrowsableNode iNode;
        private readonly uint iUpdateId;

        public BrowsableContainerAdapter(IBrowsableNodeHandler aNodeHandler, IBrowsableNode aNode, uint aUpdateId)
        {
            iNodeHandler = aNodeHandler;
            iNode = aNode;
            iUpdateId = aUpdateId;
        }

        public virtual string Id
        {
            get { return iNodeHandler.CreateFullId(iNode.Id); }
        }

        public virtual string ParentId
        {
            // The home node is its own parent; null puts it under the root.
            get { return iNode.ParentId == iNode.Id ? null : iNodeHandler.CreateFullId(iNode.ParentId); }
        }

        public uint UpdateId
        {
            get { return iUpdateId; }
        }

        public string Name
        {
            get { return iNode.Name; }
        }

        public string Artist
        {
            get { return iNode.Artist; }
        }

        public string Description
        {
            get { return iNode.Description; }
        }

        public string Artwork
        {
            get { return iNode.Artwork; }
        }
    }

    class BrowsableNodeAdapter : IBrowsableNodeAdapter
    {
        private readonly IBrowsableNodeHandler iNodeHandler;
        private readonly IBrowsableNode iNode;
        /// <summary>
        /// Starts at the manager's update id from when the node was added, and is raised only by
        /// UpdateLocked. Every object this adapter builds is stamped with it.
        /// </summary>
        private uint iUpdateId;

        public BrowsableNodeAdapter(IBrowsableNodeHandler aNodeHandler, IBrowsableNode aNode, uint aUpdateId)
        {
            iNodeHandler = aNodeHandler;
            iNode = aNode;
            iUpdateId = aUpdateId;
        }

        public IBrowsableNode Node
        {
            get { return iNode; }
        }

        /// <summary>
        /// Returns a new wrapper on each call. The wrapper reads the name and other details from
        /// the node live, but copies the update id now.
        /// </summary>
        public IBrowsableObject MetadataLocked()
        {
            return new BrowsableContainerAdapter(iNodeHandler, iNode, iUpdateId);
        }

        /// <summary>
        /// Searches the node's children in order for the first datum whose id equals aId exactly.
        /// Containers are skipped, and null is returned when nothing matches.
        /// </summary>
        public IBrowsableObject DatumMetadataLocked(string aId)
        {
            foreach (IBrowsableNodeObject child in iNode.Children)
            {
                IBrowsableNodeDatum datum = child as IBrowsableNodeDatum;
                if (datum != null && datum.Id == aId)
                {
                    return new BrowsableDatumAdapter(iNodeHandler, iNode, iUpdateId, datum);
                }
            }
            return null;
        }

        public IEnumerable<IBrowsableObject> ChildrenLocked()
        {
            // The list is filled eagerly while the caller holds the lock, so enumerating the
            // result later reads no node state outside the lock.
            List<IBrowsableObject> children = new List<IBrowsableObject>();
            foreach (IBrowsableNodeObject child in iNode.Children)
            {
                IBrowsableNodeContainer container = child as IBrowsableNodeContainer;
                if (container != null)
                {
                    // A container child that was never added to the manager, or has been removed,
                    // is left out; FindLocked logs the miss.
                    IBrowsableNodeAdapter containerAdapter = iNodeHandler.FindLocked(container.Id);
                    if (containerAdapter != null)
                    {
                        // The child container is stamped with this parent's update id, not with
                        // the id held by its own adapter.
                        children.Add(new BrowsableContainerAdapter(iNodeHandler, containerAdapter.Node, iUpdateId));
                    }
                }

                IBrowsableNodeDatum datum = child as IBrowsableNodeDatum;
                if (datum != null)
                {
                    children.Add(new BrowsableDatumAdapter(iNodeHandler, iNode, iUpdateId, datum));
                }
            }
            return children;
        }

        /// <summary>
        /// Objects built after this call carry the new value; ones already handed out keep the old
        /// one.
        /// </summary>
        public void UpdateLocked()
        {
            iUpdateId++;
        }
    }
}
