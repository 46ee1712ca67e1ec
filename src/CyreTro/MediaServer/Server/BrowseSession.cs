using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class BrowseContainer : IBrowseContainer
    {
        private readonly List<string> iLocation;

        public BrowseContainer(IEnumerable<string> aLocation)
        {
            iLocation = aLocation.ToList();
        }

        public IEnumerable<string> Location { get { return iLocation; } }
    }

    /// <summary>
    /// One client's position in the browse tree: home, or a child of the tree and a node of its
    /// map. The location is the child's name followed by the node's values.
    /// </summary>
    public class BrowseSession : IBrowseSession
    {
        private readonly IMirror<IBrowseChild> iMirror;
        private readonly Action<BrowseSession> iDisposed;
        private readonly object iLock;
        private IBrowseChild iChild;
        private IBrowseNode iNode;

        public BrowseSession(IMirror<IBrowseChild> aMirror, Action<BrowseSession> aDisposed)
        {
            iMirror = aMirror;
            iDisposed = aDisposed;
            iLock = new object();
        }

        private IBrowseContainer Container()
        {
            if (iChild == null)
            {
                return new BrowseContainer(new string[0]);
            }

            return new BrowseContainer(new string[] { iChild.Name }.Concat(iNode.Location));
        }

        public IBrowseContainer Home()
        {
            lock (iLock)
            {
                iChild = null;
                iNode = null;
                return Container();
            }
        }

        public IBrowseContainer Refresh()
        {
            lock (iLock)
            {
                return Container();
            }
        }

        public IBrowseContainer Up(uint aLevels)
        {
            lock (iLock)
            {
                for (uint i = 0; i < aLevels && iChild != null; i++)
                {
                    iNode = iNode.Up();

                    if (iNode == null)
                    {
                        iChild = null;
                    }
                }

                return Container();
            }
        }

        /// <summary>
        /// At home the id names a child of the tree; below it, a value of the listed tag. Returns
        /// null, leaving the position as it was, for an unknown child or at a leaf.
        /// </summary>
        public IBrowseContainer Down(string aId)
        {
            lock (iLock)
            {
                if (iChild == null)
                {
                    IBrowseChild child = iMirror.Value.FirstOrDefault(c => c.Name == aId);

                    if (child == null)
                    {
                        return null;
                    }

                    iChild = child;
                    iNode = child.CreateBrowseNode(new string[0]);
                }
                else
                {
                    if (iNode.ListTag() == null)
                    {
                        return null;
                    }

                    iNode = iNode.Down(aId);
                }

                return Container();
            }
        }

        public event EventHandler<EventArgs> ContentsChanged;

        internal void Changed()
        {
            EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);
        }

        public void Dispose()
        {
            iDisposed(this);
        }
    }
}
