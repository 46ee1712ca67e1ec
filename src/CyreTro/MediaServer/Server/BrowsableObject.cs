/*
 * Provides browse objects and two IBrowsable wrappers. BrowsableObject holds the id, parent id and
 * update id shared by BrowsableDatum, which is a list of metadata, and BrowsableContainer, which
 * is a named container. BrowsableCache wraps one IBrowsable and remembers the child lists of up to
 * 50 ids, dropping the least recently used one. It forgets everything when the wrapped source
 * reports a change. BrowsableSplitter merges several IBrowsable sources under one root, each
 * switched on and off by a watched bool, and routes an id of the form childId/rest to the named
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class BrowsableObject
    {
        private readonly string iId;
        private readonly string iParentId;
        /// <summary>
        /// The creator supplies this value; the splitter's root container carries the splitter's
        /// current counter here.
        /// </summary>
        private readonly uint iUpdateId;

        protected BrowsableObject(string aId, string aParentId, uint aUpdateId)
        {
            iId = aId;
            iParentId = aParentId;
            iUpdateId = aUpdateId;
        }

        public string Id
        {
            get { return iId; }
        }

        public string ParentId
        {
            get { return iParentId; }
        }

        public uint UpdateId
        {
            get { return iUpdateId; }
        }
    }

    public class BrowsableDatum : BrowsableObject, IBrowsableDatum
    {
        /// <summary>
        /// Starts empty or as a copy of the given sequence. Add appends, and Metadata exposes this
        /// same list, so readers holding it see later additions.
        /// </summary>
        private readonly List<IMetadatum> iMetadata;

        public BrowsableDatum(string aId, string aParentId, uint aUpdateId)
            : base(aId, aParentId, aUpdateId)
        {
            iMetadata = new List<IMetadatum>();
        }

        public BrowsableDatum(string aId, string aParentId, uint aUpdateId, IEnumerable<IMetadatum> aMetadata)
            : base(aId, aParentId, aUpdateId)
        {
            iMetadata = new List<IMetadatum>(aMetadata);
        }

        public void Add(IMetadatum aMetadatum)
        {
            iMetadata.Add(aMetadatum);
        }

        public IEnumerable<IMetadatum> Metadata { get { return iMetadata; } }
    }

    public class BrowsableContainer : BrowsableObject, IBrowsableContainer
    {
        private readonly string iName;
        private readonly string iArtist;
        private readonly string iDescription;
        private readonly string iArtwork;

        public BrowsableContainer(string aId, string aParentId, uint aUpdateId, string aName, string aArtist, string aDescription, string aArtwork)
            : base(aId, aParentId, aUpdateId)
        {
            iName = aName;
            iArtist = aArtist;
            iDescription = aDescription;
            iArtwork = aArtwork;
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
    }

    public class BrowsableCacheEntry
    {
        private readonly IEnumerable<IBrowsableObject> iChildren;
        /// <summary>
        /// Last access stamp from BrowsableCache. It is also this entry's key in the cache's LRU
        /// list, so both must change together.
        /// </summary>
        private uint iTimestamp;

        public BrowsableCacheEntry(IEnumerable<IBrowsableObject> aChildren, uint aTimestamp)
        {
            iChildren = aChildren;
            iTimestamp = aTimestamp;
        }

        public IEnumerable<IBrowsableObject> Children
        {
            get { return iChildren; }
        }

        public uint Timestamp
        {
            get { return iTimestamp; }
            set { iTimestamp = value; }
        }
    }

    public sealed class BrowsableCache : IBrowsable
    {
        /// <summary>
        /// When the cache reaches this count, a miss evicts the least recently used entry before
        /// adding a new one.
        /// </summary>
        private const uint kMaxCacheEntries = 50;

        private IBrowsable iBrowsable;

        /// <summary>
        /// Number of entries in iCache, kept by hand for comparison with kMaxCacheEntries.
        /// </summary>
        private uint iCount;
        /// <summary>
        /// Next access stamp. It rises by one on every cached hit or miss and is reset to zero when
        /// the cache is cleared.
        /// </summary>
        private uint iTimestamp;
        private Dictionary<string, BrowsableCacheEntry> iCache;
        /// <summary>
        /// Maps access stamp to id, sorted by stamp, so index 0 is the least recently used id. Each
        /// iCache entry has exactly one stamp here.
        /// </summary>
        private SortedList<uint, string> iLru;

        /// <summary>
        /// One-entry fast path for repeated requests of the same id. A hit here returns without
        /// touching the LRU order.
        /// </summary>
        private string iLastId;
        private IEnumerable<IBrowsableObject> iLastChildren;

        private BrowsableCache(IBrowsable aBrowseable)
        {
            iBrowsable = aBrowseable;

            iCount = 0;
            iTimestamp = 0;

            iCache = new Dictionary<string, BrowsableCacheEntry>();
            iLru = new SortedList<uint, string>();
        }
        
        /// <summary>
        /// Construction goes through Create so the cache subscribes to the source's
        /// ContentsChanged; Dispose removes that subscription.
        /// </summary>
        public static BrowsableCache Create(IBrowsable aBrowsable)
        {
            BrowsableCache browsable = new BrowsableCache(aBrowsable);
            aBrowsable.ContentsChanged += browsable.EventContentsChanged;
            return browsable;
        }

        private void EventContentsChanged(object sender, EventArgs e)
        {
            // The source object itself is the lock shared with Children, so a reset cannot
            // interleave with a lookup or an insert.
            lock (iBrowsable)
            {
                iLastId = null;

                iCount = 0;
                iTimestamp = 0;

                iCache.Clear();
                iLru.Clear();
            }

            // Raised outside the lock, with this cache as sender rather than the wrapped source.
            EventHelper.SafeInvoke(ContentsChanged, this, e);
        }

        public IBrowsableObject Metadata(string aId)
        {
            // Metadata is neither cached nor locked; it goes straight to the source.
            return iBrowsable.Metadata(aId);
        }

        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            lock (iBrowsable)
            {
                // The root list bypasses the cache and leaves iLastId unchanged.
                if (aId == null)
                {
                    return iBrowsable.Children(null);
                }
                else if (iLastId != null && iLastId == aId)
                {
                    return iLastChildren;
                }
                else
                {
                    BrowsableCacheEntry entry;
                    // Example: the cache is full at stamps 0 to 49 and iTimestamp is 50. A hit on
                    // the id at stamp 3 moves it to stamp 50 and makes iTimestamp 51, so a later
                    // miss evicts the id at stamp 0.
                    if (iCache.TryGetValue(aId, out entry))
                    {
                        iLru.Remove(entry.Timestamp);
                        entry.Timestamp = iTimestamp;
                        iLru.Add(iTimestamp++, aId);

                        iLastId = aId;
                        iLastChildren = entry.Children;

                        return iLastChildren;
                    }
                }

                // On a miss the source is asked once, and the enumerable it returns is stored and
                // handed back.
                iLastId = aId;
                iLastChildren = iBrowsable.Children(aId);

                // Eviction happens before insertion, so iCache never holds more than
                // kMaxCacheEntries ids.
                if (iCount == kMaxCacheEntries)
                {
                    string key = iLru.Values[0];

                    iLru.RemoveAt(0);
                    iCache.Remove(key);

                    --iCount;
                }

                iCache.Add(iLastId, new BrowsableCacheEntry(iLastChildren, iTimestamp));
                iLru.Add(iTimestamp++, iLastId);

                ++iCount;

                return iLastChildren;
            }
        }

        public event EventHandler<EventArgs> ContentsChanged;

        public void Dispose()
        {
            iBrowsable.ContentsChanged -= EventContentsChanged;
        }
    }

    public class BrowsableSplitter : IBrowsable, IUpdatable, IWatcher<bool>
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly IBrowsable iMainBrowsable;
        private readonly IWatchable<bool> iMainEnabled;
        private readonly object iLock;
        /// <summary>
        /// Added sources in Add order, which sets their order in the root listing. The main source
        /// is not in this list.
        /// </summary>
        private readonly List<IWatchable<bool>> iWatchableList;
        /// <summary>
        /// Every source, the main one included, keyed by the Id of its enable watchable.
        /// Dictionary.Add throws if two watchables share an Id.
        /// </summary>
        private readonly Dictionary<string, IBrowsable> iChildren;
        /// <summary>
        /// The subset of iChildren that is currently enabled, kept in step by the watcher
        /// callbacks.
        /// </summary>
        private readonly Dictionary<string, IBrowsable> iEnabledChildren;
        /// <summary>
        /// Bumped on every enable change and every Update, and reported as the root container's
        /// update id.
        /// </summary>
        private uint iUpdateId;
        
        public BrowsableSplitter(IWatchableThread aWatchableThread, IBrowsable aBrowsable, IWatchable<bool> aEnabled)
        {
            iWatchableThread = aWatchableThread;
            iMainBrowsable = aBrowsable;
            iMainEnabled = aEnabled;
            iLock = new object();
            iWatchableList = new List<IWatchable<bool>>();
            iChildren = new Dictionary<string, IBrowsable>();
            iChildren.Add(aEnabled.Id, iMainBrowsable);
            iEnabledChildren = new Dictionary<string, IBrowsable>();
            iUpdateId = 0;

            iMainBrowsable.ContentsChanged += ChildContentsChanged;
            // Watcher registration is scheduled on the watchable thread instead of running here.
            // Until it runs, no source is enabled and the root list is empty.
            iWatchableThread.Schedule(delegate
            {
                iMainEnabled.AddWatcher(this);
            });
        }

        public void Add(IBrowsable aChild, IWatchable<bool> aEnabled)
        {
            lock (iLock)
            {
                iWatchableList.Add(aEnabled);
                iChildren.Add(aEnabled.Id, aChild);
            }

            aChild.ContentsChanged += ChildContentsChanged;
            iWatchableThread.Schedule(delegate
            {
                aEnabled.AddWatcher(this);
            });
        }

        /// <summary>
        /// A change in any source, enabled or not, bumps the counter and raises ContentsChanged
        /// through Update.
        /// </summary>
        private void ChildContentsChanged(object sender, EventArgs e)
        {
            Update();
        }

        public void ItemOpen(string aId, bool aValue)
        {
            // The initial value can only enable a source. A false value leaves the source out and
            // does not bump the counter.
            if (aValue)
            {
                lock (iLock)
                {
                    ++iUpdateId;

                    // Throws if this id is already enabled.
                    iEnabledChildren.Add(aId, iChildren[aId]);
                }

                EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);
            }
        }

        public void ItemUpdate(string aId, bool aValue, bool aPrevious)
        {
            lock (iLock)
            {
                ++iUpdateId;

                if (aValue)
                {
                    iEnabledChildren.Add(aId, iChildren[aId]);
                }
                else
                {
                    iEnabledChildren.Remove(aId);
                }
            }

            EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);
        }

        public void ItemClose(string aId, bool aValue)
        {
        }

        public uint Update()
        {
            uint updateId;

            lock (iLock)
            {
                updateId = ++iUpdateId;
            }

            EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);

            return updateId;
        }

        public IBrowsableObject Metadata(string aId)
        {
            lock (iLock)
            {
                // The root is a synthetic container with id 0 and parent -1, carrying the current
                // counter as its update id.
                if (String.IsNullOrEmpty(aId))
                {
                    return new BrowsableContainer("0", "-1", iUpdateId, null, null, null, null);
                }
                else
                {
                    // Splitting into at most two parts keeps any further slashes in the inner id.
                    // For example, "a/b/c" gives source "a" and inner id "b/c", while "a" alone
                    // gives inner id null, which is that source's own root.
                    string[] idSplit = aId.Split(new [] { '/' }, 2);

                    string childId = null;
                    string id = null;

                    if (idSplit.Length > 0)
                    {
                        childId = idSplit[0];
                    }

                    if (idSplit.Length > 1)
                    {
                        id = idSplit[1];
                    }

                    IBrowsable child;

                    // Ids of unknown or disabled sources fall through to null.
                    if (iEnabledChildren.TryGetValue(childId, out child))
                    {
                        return child.Metadata(id);
                    }
                }
            }

            return null;
        }

        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            lock (iLock)
            {
                if (String.IsNullOrEmpty(aId))
                {
                    List<IBrowsableObject> objectList = new List<IBrowsableObject>();

                    // The main source's root children are listed inline at the top level, while
                    // each other enabled source appears as one object.
                    if (iEnabledChildren.ContainsKey(iMainEnabled.Id))
                    {
                        objectList.AddRange(iMainBrowsable.Children(null));
                    }

                    // Other sources follow in Add order. aId is null or empty here, so each source
                    // is asked for its own root object.
                    objectList.AddRange(iWatchableList.Where(s => iEnabledChildren.ContainsKey(s.Id)).Select(s => iEnabledChildren[s.Id].Metadata(aId)));

                    return objectList;
                }
                else
                {
                    string[] idSplit = aId.Split(new [] { '/' }, 2);

                    string childId = null;
                    string id = null;

                    if (idSplit.Length > 0)
                    {
                        childId = idSplit[0];
                    }

                    if (idSplit.Length > 1)
                    {
                        id = idSplit[1];
                    }

                    IBrowsable child;

                    if (iEnabledChildren.TryGetValue(childId, out child))
                    {
                        // The source's list is returned unchanged, with no prefix added to the ids
                        // in it.
                        return child.Children(id);
                    }
                }
            }

            return null;
        }

        public event EventHandler<EventArgs> ContentsChanged;

        public void Dispose()
        {
            // Watchers are removed on the watchable thread first, then the event handlers under
            // the lock.
            iWatchableThread.Execute(delegate
            {
                iMainEnabled.RemoveWatcher(this);

                foreach (IWatchable<bool> watchable in iWatchableList)
                {
                    watchable.RemoveWatcher(this);
                }
            });

            lock (iLock)
            {
                iMainBrowsable.ContentsChanged -= ChildContentsChanged;

                foreach (IBrowsable browsable in iChildren.Values)
                {
                    browsable.ContentsChanged -= ChildContentsChanged;
                }
            }
        }
    }
}
