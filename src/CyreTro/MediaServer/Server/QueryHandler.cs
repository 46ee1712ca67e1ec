/*
 * Answers media database queries by narrowing a set through each request's filters, then either
 * evaluating a list tag over it or enumerating its items, sorted with culture and article settings
 * that watchers keep current. Results are keyed by a hash of the serialised request. Lookups check
 * precached results first, then a bounded cache whose insertion order a queue tracks, so the
 * oldest entry is evicted once 100 are held. Precache fills the first store, and Refresh replaces
 * only the bounded cache. Dispose releases the two watchers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using CyreTro.MediaServer.Client;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public partial class QueryHandler : IQueryHandler, IPrecacheHandler, IRefreshable, IDisposable
    {
        /// <summary>
        /// Once the queue holds this many hashes, each new insertion first evicts the oldest one.
        /// </summary>
        private const Int32 kMaxQueueCount = 100;

        private IDatabase iDatabase;
        private ITagManager iTagManager;
        private readonly IDatabaseFilter iDatabaseFilter;
        private readonly Watcher<CultureInfo> iSortCultureWatcher;
        private readonly Watcher<bool> iIgnoreArticlesWatcher;
        /// <summary>
        /// Guards iSortCulture and iIgnoreArticles, which watcher callbacks write while sorting
        /// reads them.
        /// </summary>
        private readonly object iSettingsLock = new object();
        private CultureInfo iSortCulture;
        private bool iIgnoreArticles;

        private String iCacheLock;
        /// <summary>
        /// Filled only by Precache and checked before iCache; nothing here evicts these entries.
        /// </summary>
        private Dictionary<String, IEnumerable<IDatum>> iPrecache;
        private Dictionary<String, IEnumerable<IDatum>> iCache;
        /// <summary>
        /// Holds iCache keys in insertion order so eviction removes the oldest first.
        /// </summary>
        private Queue<String> iQueue;

        public QueryHandler(IDatabase aDatabase, ITagManager aTagManager, IDatabaseFilter aDatabaseFilter,
            IWatchable<CultureInfo> aSortCulture, IWatchable<bool> aIgnoreArticles)
        {
            iDatabase = aDatabase;
            iTagManager = aTagManager;
            iDatabaseFilter = aDatabaseFilter;

            iCacheLock = "LOCK";
            iPrecache = new Dictionary<String, IEnumerable<IDatum>>();
            iCache = new Dictionary<String, IEnumerable<IDatum>>();
            iQueue = new Queue<String>();

            // Both the initial value and each change go through SetSortCulture, so every write
            // happens under iSettingsLock.
            iSortCultureWatcher = aSortCulture.CreateWatcher(
                (culture) => { SetSortCulture(culture); },
                (newCulture, oldCulture) => { SetSortCulture(newCulture); }
                );

            iIgnoreArticlesWatcher = aIgnoreArticles.CreateWatcher((ignore) =>
            {
                lock (iSettingsLock)
                {
                    iIgnoreArticles = ignore;
                }
            });
        }

        private void SetSortCulture(CultureInfo aCulture)
        {
            lock (iSettingsLock)
            {
                iSortCulture = aCulture;
            }
        }

        /// <summary>
        /// A null aSet is passed through unchanged, as happens when this is the request's first
        /// filter.
        /// </summary>
        private ISet Where(ISet aSet, IMetadatum aQuery)
        {
            IMetadatum encodedQuery = iDatabaseFilter.EncodeWhereQuery(aQuery);
            return iDatabase.Where(aSet, encodedQuery.Tag, encodedQuery.Value);
        }

        private ISet Match(ISet aSet, IMetadatum aQuery)
        {
            var encodedQuery = iDatabaseFilter.EncodeMatchQuery(aQuery);
            return iDatabase.Match(aSet, encodedQuery.Tag, encodedQuery.Value);
        }

        private ISet Search(ISet aSet, String aQuery)
        {
            var encodedQuery = iDatabaseFilter.EncodeSearchQuery(aQuery);
            return iDatabase.Search(aSet, encodedQuery);
        }

        private ISet Everything(TagRealm aRealm)
        {
            return iDatabase.Where(null, iTagManager.System.Realm, aRealm.ToString());
        }

        public IEnumerable<IDatum> Query(IRequest aRequest)
        {
            // Identical serialised requests give the same key, so they share one cache entry.
            var hash = new Hash(Encoding.UTF8.GetBytes(aRequest.Serialise())).ToString();
            IEnumerable<IDatum> output;

            lock (iCacheLock)
            {
                iPrecache.TryGetValue(hash, out output);

                if (output != null) { return output; }

                iCache.TryGetValue(hash, out output);

                if (output != null) { return output; }
            }

            // The lock is released during the database query so it does not block other lookups.
            output = QueryFromDatabase(aRequest);

            lock (iCacheLock)
            {
                // With 100 hashes queued, the oldest key and its result are removed before adding,
                // so the count stays at 100.
                if (iQueue.Count == kMaxQueueCount)
                {
                    iCache.Remove(iQueue.Dequeue());
                }

                // Indexer assignment overwrites an existing key instead of throwing.
                iCache[hash] = output;
                iQueue.Enqueue(hash);
            }

            return output;
        }

        private IEnumerable<IDatum> QueryFromDatabase(IRequest aRequest)
        {
            // Null means no filter has narrowed anything yet. Where and Match accept it, but
            // Search needs a concrete set, so it starts from the whole realm. For example, Where
            // Artist followed by Search "love" gives Search(Where(null, Artist), "love").
            ISet set = null;

            foreach (var filter in aRequest.Filters)
            {
                switch (filter.Type)
                {
                    case FilterType.Where:
                        set = Where(set, new Metadatum(filter.Tag, filter.Value));
                        break;
                    case FilterType.Match:
                        set = Match(set, new Metadatum(filter.Tag, filter.Value));
                        break;
                    case FilterType.Search:
                        if (set == null)
                        {
                            set = Everything(aRequest.Realm);
                        }
                        set = Search(set, filter.Value);
                        break;
                }
            }

            // A request with no filters, or none of the three handled types, returns the whole
            // realm.
            if (set == null)
            {
                set = Everything(aRequest.Realm);
            }

            var listTag = aRequest.ListTag;

            if (listTag != null)
            {
                var items = Evaluate(set, listTag);

                // Key list tags follow the request's sort tags, articled ones sort by themselves,
                // and others keep evaluation order.
                if (listTag.IsKey && aRequest.SortTags.Count() > 0)
                {
                    return Sort(items, aRequest.SortTags);
                }

                if (listTag.IsArticled)
                {
                    return Sort(items, new ITag[] { listTag });
                }

                return items;
            }

            return Sort(Enumerate(set), aRequest.SortTags);
        }

        private DatumAdvancedSortHandler GetSortHandler(IEnumerable<ITag> aSortTags)
        {
            CultureInfo sortCulture;
            bool ignoreArticles;

            // Both settings are copied together so one sort uses a consistent pair even if a
            // watcher changes them mid-query.
            lock (iSettingsLock)
            {
                sortCulture = iSortCulture;
                ignoreArticles = iIgnoreArticles;
            }
            return new DatumAdvancedSortHandler(sortCulture.CompareInfo, aSortTags, ignoreArticles);
        }

        private IEnumerable<IDatum> Sort(IEnumerable<IDatum> aList, IEnumerable<ITag> aSortTags)
        {
            var handler = GetSortHandler(aSortTags);
            // ToList materialises the ordering, so the cached result is sorted once rather than on
            // every enumeration.
            return aList.OrderBy(handler.Selector).ToList();
        }

        /// <summary>
        /// Always queries the database, bypassing both stores, and overwrites any earlier precache
        /// entry for the same request.
        /// </summary>
        public void Precache(IRequest aRequest)
        {
            var hash = new Hash(Encoding.UTF8.GetBytes(aRequest.Serialise())).ToString();
            var output = QueryFromDatabase(aRequest);

            lock (iCacheLock)
            {
                iPrecache[hash] = output;
            }
        }

        public void Refresh()
        {
            lock (iCacheLock)
            {
                iCache = new Dictionary<String, IEnumerable<IDatum>>();
            }
        }

        public void Dispose()
        {
            iSortCultureWatcher.Dispose();
            iIgnoreArticlesWatcher.Dispose();
        }
    }
}
