/*
 * Wraps a loaded media app container as a browse node and comes in two public variants. One is
 * shown while nested links are still being fetched, and its name reports progress. The other is
 * the finished container, which keeps the container's own name. Both store the caller's child
 * sequence as given rather than copying it. Name, artist and description come from the container,
 * while artwork and parent are supplied by the caller. Ids prefix the app id to the container id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class HandlerBrowsableNode : HandlerBrowsable
    {
        protected readonly IMediaAppContainer iMediaAppContainer;
        protected readonly IMediaAppContainer iMediaAppParent;
        protected readonly String iArtwork;

        /// <summary>
        /// The constructor is protected, so only subclasses can be built. The base class itself
        /// does not implement IBrowsableNode; each subclass adds it.
        /// </summary>
        protected HandlerBrowsableNode(IMediaApp aMediaApp, IMediaAppContainer aMediaAppContainer, IMediaAppContainer aMediaAppParent, String aArtwork)
            : base(aMediaApp)
        {
            iMediaAppContainer = aMediaAppContainer;
            iMediaAppParent = aMediaAppParent;
            iArtwork = aArtwork;
        }

        public IMediaAppContainer Container
        {
            get
            {
                return iMediaAppContainer;
            }
        }

        public IMediaAppContainer Parent
        {
            get
            {
                return iMediaAppParent;
            }
        }

        public String Id
        {
            get
            {
                // The parts are concatenated with no separator, so app id "x" and container id "y"
                // give "xy". Child containers listed by a parent use the same form, so the
                // parent's entries match these nodes.
                return iMediaApp.Id + iMediaAppContainer.Id;
            }
        }

        public String ParentId
        {
            get
            {
                // A null parent marks the root container. It then reports an empty parent id, as
                // the app placeholder does.
                return iMediaAppParent != null ? iMediaApp.Id + iMediaAppParent.Id : String.Empty;
            }
        }

        public virtual String Name
        {
            get
            {
                return iMediaAppContainer.Name;
            }
        }

        public String Artist
        {
            get
            {
                return iMediaAppContainer.Artist;
            }
        }

        public String Description
        {
            get
            {
                return iMediaAppContainer.Description;
            }
        }

        public String Artwork
        {
            get
            {
                // This is the artwork path resolved by the caller, not the container's raw value,
                // so it may come from the parent or from the app.
                return iArtwork;
            }
        }

        public virtual IEnumerable<IBrowsableNodeObject> Children
        {
            get
            {
                return Enumerable.Empty<IBrowsableNodeObject>();
            }
        }
    }

    public class HandlerBrowsableNodeDownloading : HandlerBrowsableNode, IBrowsableNode
    {
        private readonly IEnumerable<IBrowsableNodeObject> iChildren;
        private readonly String iName;

        public HandlerBrowsableNodeDownloading(IMediaApp aMediaApp, IMediaAppContainer aMediaAppContainer, IMediaAppContainer aMediaAppParent, String aArtwork, IEnumerable<IBrowsableNodeObject> aChildren, Int32 aCount, Int32 aTotal)
            : base(aMediaApp, aMediaAppContainer, aMediaAppParent, aArtwork)
        {
            iChildren = aChildren;
            // The name is fixed at construction, so each progress step needs a new instance. With
            // aCount 2 and aTotal 5 it reads "Downloading (2/5)".
            iName = String.Format("Downloading ({0}/{1})", aCount, aTotal);
        }

        public override String Name
        {
            get
            {
                return iName;
            }
        }

        public override IEnumerable<IBrowsableNodeObject> Children
        {
            get
            {
                return iChildren;
            }
        }
    }

    /// <summary>
    /// This is the final form of a container node once its nested links have been handled. It keeps
    /// the container's own Name.
    /// </summary>
    public class HandlerBrowsableNodePopulated : HandlerBrowsableNode, IBrowsableNode
    {
        private readonly IEnumerable<IBrowsableNodeObject> iChildren;

        public HandlerBrowsableNodePopulated(IMediaApp aMediaApp, IMediaAppContainer aMediaAppContainer, IMediaAppContainer aMediaAppParent, String aArtwork, IEnumerable<IBrowsableNodeObject> aChildren)
            : base(aMediaApp, aMediaAppContainer, aMediaAppParent, aArtwork)
        {
            iChildren = aChildren;
        }

        public override IEnumerable<IBrowsableNodeObject> Children
        {
            get
            {
                return iChildren;
            }
        }
    }
}
