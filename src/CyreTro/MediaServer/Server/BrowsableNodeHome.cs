/*
 * Root browse node whose children are the home containers of the media-app handlers that were
 * enabled when it was built. Its name and artwork are fixed.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class BrowsableNodeHome : IBrowsableNode
    {
        private readonly string iId;
        private readonly List<IMediaAppHandler> iMediaAppHandlers;

        public BrowsableNodeHome(string aId, IEnumerable<IMediaAppHandler> aMediaAppHandlers)
        {
            iId = aId;
            // The enabled filter runs once, here. A handler that is enabled or disabled later only
            // shows up after a new node is built, which is why MediaAppManager removes and re-adds
            // this node whenever the handler set or an enabled flag changes.
            iMediaAppHandlers = new List<IMediaAppHandler>(aMediaAppHandlers.Where((h) => h.Enabled == true));
        }

        #region IBrowsableNode

        public IEnumerable<IBrowsableNodeObject> Children
        {
            get
            {
                // Home containers are yielded lazily, in the order of the snapshot list taken at
                // construction.
                foreach (IMediaAppHandler entry in iMediaAppHandlers)
                {
                    yield return entry.Home;
                }
            }
        }

        public string Id
        {
            get { return iId; }
        }

        public string ParentId
        {
            // The node reports itself as its own parent, marking it as the top of the tree.
            get { return iId; }
        }

        public string Name
        {
            get { return "Media Apps"; }
        }

        public string Artist
        {
            get { return null; }
        }

        public string Description
        {
            get { return null; }
        }

        public string Artwork
        {
            get { return "/icon/icon"; }
        }
        #endregion
    }
}
