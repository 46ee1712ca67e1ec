/*
 * Keeps an unordered list of items and a list of watchers, and reports each item change to every
 * registered watcher. Every change to either list and every watcher callback runs inside Execute
 * on the given watchable thread, so the lists are changed from one thread only. A new watcher is
 * first replayed the current items between UnorderedOpen and UnorderedInitialised, then receives
 * each later Add and Remove.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A collection without order whose watchers are told of each item added or removed.
    /// </summary>
    public interface IWatchableUnordered<T>
    {
        IWatchableThread WatchableThread { get; }
        IEnumerable<T> Values { get; }
        void AddWatcher(IUnorderedWatcher<T> aWatcher);
        void RemoveWatcher(IUnorderedWatcher<T> aWatcher);
    }

    public interface IUnorderedWatcher<T>
    {
        void UnorderedOpen();
        void UnorderedInitialised();
        void UnorderedAdd(T aItem);
        void UnorderedRemove(T aItem);
        void UnorderedClose();
    }

    /// <summary>
    /// Unordered collection on the watchable thread. AddWatcher calls UnorderedOpen, UnorderedAdd
    /// for each item, then UnorderedInitialised; RemoveWatcher calls UnorderedClose.
    /// </summary>
    public class WatchableUnordered<T> : IWatchableUnordered<T>, IDisposable
    {
        /// <summary>
        /// Protected so that subclasses can run their own work on the same thread.
        /// </summary>
        protected readonly IWatchableThread iWatchableThread;
        private readonly List<T> iItems;
        private readonly List<IUnorderedWatcher<T>> iWatchers;

        public WatchableUnordered(IWatchableThread aWatchableThread)
        {
            iWatchableThread = aWatchableThread;
            iItems = new List<T>();
            iWatchers = new List<IUnorderedWatcher<T>>();
        }

        public IWatchableThread WatchableThread
        {
            get { return iWatchableThread; }
        }

        /// <summary>
        /// A copy of the items.
        /// </summary>
        public IEnumerable<T> Values
        {
            // ToArray gives a snapshot, so a caller enumerating it is not affected by a later Add
            // or Remove.
            get { return iItems.ToArray(); }
        }

        public void AddWatcher(IUnorderedWatcher<T> aWatcher)
        {
            iWatchableThread.Execute(() =>
            {
                // The watcher joins and gets its replay in one action on the watchable thread, so
                // no Add or Remove can run between the two, and it neither misses a change nor
                // sees one twice.
                iWatchers.Add(aWatcher);
                aWatcher.UnorderedOpen();

                foreach (T item in iItems)
                {
                    aWatcher.UnorderedAdd(item);
                }

                aWatcher.UnorderedInitialised();
            });
        }

        public void RemoveWatcher(IUnorderedWatcher<T> aWatcher)
        {
            iWatchableThread.Execute(() =>
            {
                // A watcher that was never added, or was already removed, gets no UnorderedClose.
                if (iWatchers.Remove(aWatcher))
                {
                    aWatcher.UnorderedClose();
                }
            });
        }

        public void Add(T aItem)
        {
            iWatchableThread.Execute(() =>
            {
                // Duplicates are kept: adding the same item twice stores it twice and notifies
                // twice.
                iItems.Add(aItem);

                // The loop runs over a copy of iWatchers, so a change to that list during a
                // callback does not break the enumeration.
                foreach (IUnorderedWatcher<T> watcher in iWatchers.ToArray())
                {
                    watcher.UnorderedAdd(aItem);
                }
            });
        }

        public void Remove(T aItem)
        {
            iWatchableThread.Execute(() =>
            {
                // Only the first equal item is removed, and an item that is not held sends no
                // notification.
                if (iItems.Remove(aItem))
                {
                    foreach (IUnorderedWatcher<T> watcher in iWatchers.ToArray())
                    {
                        watcher.UnorderedRemove(aItem);
                    }
                }
            });
        }

        public virtual void Dispose()
        {
            // Watchers are dropped without an UnorderedClose, and the items are kept.
            iWatchableThread.Execute(() => iWatchers.Clear());
        }
    }
}
