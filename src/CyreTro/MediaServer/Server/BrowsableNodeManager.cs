/*
 * Keeps the browsable tree as a dictionary of node adapters keyed by node id, and serves browse
 * requests from it. Writers get a transaction from CreateTransaction and pass it to Add, Remove,
 * Update or RemoveTree, each of which checks it through iLock. BeginTransaction raises the
 * manager's update id and EndTransaction signals the rate moderator, so ContentsChanged fires from
 * ModeratorExpired rather than from each change. Readers call Metadata and Children, which hold a
 * monitor on iLock and delegate to the adapters. CreateFullId builds the ids those adapters
 * expose.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CyreTro.MediaServer.Server
{
    public class BrowsableNodeManager : IBrowsableNodeManager, IAtomicHandler, IBrowsableNodeHandler
    {
        /// <summary>
        /// Timeout handed to ModeratorMaxRate, which later calls ModeratorExpired.
        /// </summary>
        private const uint kModeratorTimeout = 3000u;
        private readonly string iId;
        private readonly AtomicLock iLock;
        /// <summary>
        /// Keyed by the node id as passed to Add, not by the full id; Metadata and Children look
        /// nodes up by that same key.
        /// </summary>
        private readonly Dictionary<string, IBrowsableNodeAdapter> iAdapters;
        private readonly Os.App.ModeratorMaxRate iModerator;
        private EventHandler<EventArgs> iContentsChanged;
        /// <summary>
        /// Manager-wide counter raised by BeginTransaction; a node added later starts its adapter
        /// at this value.
        /// </summary>
        private uint iUpdateId;

        public BrowsableNodeManager(string aId)
        {
            iId = aId;
            iLock = new AtomicLock(this);
            iAdapters = new Dictionary<string, IBrowsableNodeAdapter>();
            iModerator = new Os.App.ModeratorMaxRate(kModeratorTimeout, ModeratorExpired);
            iUpdateId = 0u;
        }

        void ModeratorExpired()
        {
            EventHelper.SafeInvoke(iContentsChanged, this, EventArgs.Empty);
        }

        /// <summary>
        /// The node is removed before recursing, so a container that lists itself or an ancestor as
        /// a child is already gone when met again, and the walk ends. Data children have no
        /// adapters and need no removal.
        /// </summary>
        private void RemoveTreeLocked(IBrowsableNodeAdapter aAdapter)
        {
            iAdapters.Remove(aAdapter.Node.Id);
            foreach (IBrowsableNodeObject child in aAdapter.Node.Children)
            {
                IBrowsableNodeContainer container = child as IBrowsableNodeContainer;
                if (container != null)
                {
                    IBrowsableNodeAdapter containerAdapter = FindLocked(container.Id);
                    if (containerAdapter != null)
                    {
                        RemoveTreeLocked(containerAdapter);
                    }
                }
            }
        }

        /// <summary>
        /// A duplicate id makes Dictionary.Add throw; the catch logs it and keeps the first node,
        /// so re-adding an id does not replace the node.
        /// </summary>
        private void AddLocked(IBrowsableNode aNode)
        {
            try
            {
                iAdapters.Add(aNode.Id, new BrowsableNodeAdapter(this, aNode, iUpdateId));
            }
            catch
            {
                Log.Write("ma", "Attempt to add a node with an id that already exists: {0}", aNode.Id);
            }
        }

        /// <summary>
        /// Removes only this node's adapter; its child containers stay registered, unlike with
        /// RemoveTree.
        /// </summary>
        private void RemoveLocked(string aId)
        {
            try
            {
                iAdapters.Remove(aId);
            }
            catch
            {
                Log.Write("ma", "Attempt to remove a node with a non-existent id: {0}", aId);
            }
        }

        /// <summary>
        /// Raises only this node's own update id and leaves the manager counter alone; an unknown
        /// id is only logged.
        /// </summary>
        private void UpdateLocked(string aId)
        {
            IBrowsableNodeAdapter adapter;
            if (iAdapters.TryGetValue(aId, out adapter))
            {
                adapter.UpdateLocked();
            }
            else
            {
                Log.Write("ma", "Attempt to update a node with a non-existent id: {0}", aId);
            }
        }

        public IAtomic CreateTransaction()
        {
            return iLock.CreateTransaction();
        }

        public void Add(IAtomic aTransaction, IBrowsableNode aNode)
        {
            iLock.CheckTransaction(aTransaction, "BrowsableNodeManager:Add");
            AddLocked(aNode);
        }

        /// <summary>
        /// Each node goes through AddLocked on its own, so a duplicate is logged and skipped while
        /// the remaining nodes are still added.
        /// </summary>
        public void Add(IAtomic aTransaction, IEnumerable<IBrowsableNode> aNodes)
        {
            iLock.CheckTransaction(aTransaction, "BrowsableNodeManager:Add");
            foreach (IBrowsableNode node in aNodes)
            {
                AddLocked(node);
            }
        }

        public void Remove(IAtomic aTransaction, string aId)
        {
            iLock.CheckTransaction(aTransaction, "BrowsableNodeManager:Remove");
            RemoveLocked(aId);
        }

        public void Update(IAtomic aTransaction, string aId)
        {
            iLock.CheckTransaction(aTransaction, "BrowsableNodeManager:Update");
            UpdateLocked(aId);
        }

        /// <summary>
        /// An unknown root id is logged by FindLocked, and nothing is removed.
        /// </summary>
        public void RemoveTree(IAtomic aTransaction, string aId)
        {
            iLock.CheckTransaction(aTransaction, "BrowsableNodeManager:Remove");
            IBrowsableNodeAdapter adapter = FindLocked(aId);
            if (adapter != null)
            {
                RemoveTreeLocked(adapter);
            }
        }

        /// <summary>
        /// Nodes added after this call start their adapters at the new value.
        /// </summary>
        public void BeginTransaction()
        {
            iUpdateId++;
        }

        /// <summary>
        /// Defers notification to the moderator instead of raising ContentsChanged here; the event
        /// arrives later through ModeratorExpired.
        /// </summary>
        public void EndTransaction()
        {
            iModerator.Signal();
        }

        /// <summary>
        /// Example: manager id "apps" gives "apps/radio" for "radio". A null or empty node id gives
        /// "apps" itself, so the node with the empty id maps to the manager's own id.
        /// </summary>
        public string CreateFullId(string aId)
        {
            if (String.IsNullOrEmpty(aId))
            {
                return iId;
            }
            return iId + '/' + aId;
        }

        /// <summary>
        /// The indexer throws for a missing or null key; the catch turns both into a logged miss
        /// and a null result, so callers only need to test for null.
        /// </summary>
        public IBrowsableNodeAdapter FindLocked(string aId)
        {
            try
            {
                return iAdapters[aId];
            }
            catch
            {
                Log.Write("ma", "Attempt to find a node with a non-existent id: {0}", aId);
            }
            return null;
        }

        public IBrowsableObject Metadata(string aId)
        {
            // A null id is treated as empty, which is the key of the node with the empty id.
            string id = aId;
            if (String.IsNullOrEmpty(id))
            {
                id = String.Empty;
            }

            string[] details = null;
            string datumId = null;
            // A '#' marks a datum: "radio#x1" looks up node "radio" and its datum "x1". Only the
            // text between the first and second '#' is used as the datum id.
            if (id.Contains("#"))
            {
                details = aId.Split('#');
                id = details[0];
                datumId = details[1];
            }

            // Returns null both for an unknown node and for an unknown datum.
            lock (iLock)
            {
                IBrowsableNodeAdapter adapter = FindLocked(id);
                if (adapter != null)
                {
                    if (datumId != null)
                    {
                        return adapter.DatumMetadataLocked(datumId);
                    }
                    return adapter.MetadataLocked();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null for an unknown node and an eagerly built list otherwise. The id is not
        /// split on '#' here, so a datum id is looked up as is.
        /// </summary>
        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            string id = aId;
            if (String.IsNullOrEmpty(id))
            {
                id = String.Empty;
            }

            lock (iLock)
            {
                IBrowsableNodeAdapter nodeAdapter = FindLocked(id);
                if (nodeAdapter != null)
                {
                   return nodeAdapter.ChildrenLocked();
                }
                return null;
            }
        }

        public event EventHandler<EventArgs> ContentsChanged
        {
            // Lock-free add: combine the handler with the delegate just read, then publish with
            // CompareExchange. If another thread changed the field in between, the returned value
            // differs and the loop retries from it.
            add
            {
                EventHandler<EventArgs> temp = iContentsChanged;
                EventHandler<EventArgs> comparand;
                do
                {
                    comparand = temp;
                    EventHandler<EventArgs> newEventHandler = (EventHandler<EventArgs>)Delegate.Combine(comparand, value);
                    temp = Interlocked.CompareExchange(ref iContentsChanged, newEventHandler, comparand);
                }
                while (temp != comparand);
            }
            // Uses the same compare-and-swap retry as add, but with Delegate.Remove; removing a
            // handler that was never added leaves the list unchanged.
            remove
            {
                EventHandler<EventArgs> temp = iContentsChanged;
                EventHandler<EventArgs> comparand;
                do
                {
                    comparand = temp;
                    EventHandler<EventArgs> newEventHandler = (EventHandler<EventArgs>)Delegate.Remove(comparand, value);
                    temp = Interlocked.CompareExchange(ref iContentsChanged, newEventHandler, comparand);
                }
                while (temp != comparand);
            }
        }
    }
}
