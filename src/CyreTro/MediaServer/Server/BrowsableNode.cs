/*
 * Holds a browsable node's identity and display details, all fixed at construction, for the tree
 * kept by BrowsableNodeManager. ParentId links the node into that tree by the parent's node id.
 * Children is empty here and virtual, so a subclass with sub-containers or items overrides it. The
 * manager and the adapters read Children again each time they list, search or remove a node.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class BrowsableNode : IBrowsableNode
    {
        private readonly string iId;
        private readonly string iParentId;
        private readonly string iName;
        private readonly string iArtist;
        private readonly string iDescription;
        private readonly string iArtwork;

        public BrowsableNode(string aId, string aParentId, string aName, string aArtist, string aDescription, string aArtwork)
        {
            iId = aId;
            iParentId = aParentId;
            iName = aName;
            iArtist = aArtist;
            iDescription = aDescription;
            iArtwork = aArtwork;
        }

        public string Id
        {
            get { return iId; }
        }

        public string ParentId
        {
            get { return iParentId; }
        }

        public string Name
        {
            get { return iName; }
        }

        public string Artist
        {
            get { return iArtist; }
        }

        public string Description
        {
            get { return iDescription; }
        }

        public string Artwork
        {
            get { return iArtwork; }
        }

        public virtual IEnumerable<IBrowsableNodeObject> Children
        {
            get { return Enumerable.Empty<IBrowsableNodeObject>(); }
        }
    }
}
