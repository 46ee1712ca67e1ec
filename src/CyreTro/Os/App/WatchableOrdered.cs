/*
 * Keeps an ordered list whose watchers learn of every change as index-based add, move and remove
 * calls on the watchable thread. A new watcher is brought up to date by replaying the current
 * items as adds in order, followed by OrderedInitialised. A watcher can therefore rebuild the same
 * list by applying each call in turn, as Mirror does. The indices a watcher receives are valid at
 * the moment of each change.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A list whose watchers are told of each item added, moved or removed, with its index.
    /// </summary>
    public interface IWatchableOrdered<T>
    {
        IWatchableThread WatchableThread { get; }
        IEnumerable<T> Values { get; }
        void AddWatcher(IOrderedWatcher<T> aWatcher);
        void RemoveWatcher(IOrderedWatcher<T> aWatcher);
    }

    public interface IOrderedWatcher<T>
    {
        void OrderedOpen();
        void OrderedInitialised();
        void OrderedAdd(T aItem, uint aIndex);
        void OrderedMove(T aItem, uint aFrom, uint aTo);
        void OrderedRemove(T aItem, uint aIndex);
        void OrderedClose();
    }

    /// <summary>
    /// Ordered list on the watchable thread. AddWatcher calls OrderedOpen, OrderedAdd for each
    /// item in order, then OrderedInitialised; RemoveWatcher calls OrderedClose.
    /// </summary>
    public class WatchableOrdered<T> : IWatchableOrdered<T>, IDisposable
    {
        protected readonly IWatchableThread iWatchableThread;
        private readonly List<T> iItems;
        private readonly List<IOrderedWatcher<T>> iWatchers;

        public WatchableOrdered(IWatchableThread aWatchableThread)
        {
            iWatchableThread = aWatchableThread;
            iItems = new List<T>();
            iWatchers = new List<IOrderedWatcher<T>>();
        }

        public IWatchableThread WatchableThread
        {
            get { return iWatchableThread; }
        }

        /// <summary>
        /// A copy of the items in order.
        /// </summary>
        public IEnumerable<T> Values
        {
            // ToArray returns a snapshot, so callers cannot change the list through it.
            get { return iItems.ToArray(); }
        }

        public void AddWatcher(IOrderedWatcher<T> aWatcher)
        {
            iWatchableThread.Execute(() =>
            {
                iWatchers.Add(aWatcher);
                aWatcher.OrderedOpen();

                uint index = 0;

                // Indices count up from 0, so a watcher that inserts each add at its index ends
                // with the list in the same order.
                foreach (T item in iItems)
                {
                    aWatcher.OrderedAdd(item, index++);
                }

                aWatcher.OrderedInitialised();
            });
        }

        public void RemoveWatcher(IOrderedWatcher<T> aWatcher)
        {
            iWatchableThread.Execute(() =>
            {
                if (iWatchers.Remove(aWatcher))
                {
                    aWatcher.OrderedClose();
                }
            });
        }

        /// <summary>
        /// Inserts aItem at aIndex (the count appends it).
        /// </summary>
        public void Add(T aItem, uint aIndex)
        {
            iWatchableThread.Execute(() =>
            {
                // aIndex must lie between 0 and the count; otherwise List.Insert throws before any
                // watcher is told.
                iItems.Insert((int)aIndex, aItem);

                // Watchers are copied first, so a watcher may add or remove watchers while it is
                // being notified.
                foreach (IOrderedWatcher<T> watcher in iWatchers.ToArray())
                {
                    watcher.OrderedAdd(aItem, aIndex);
                }
            });
        }

        /// <summary>
        /// Moves aItem to aIndex, the index it has once moved.
        /// </summary>
        public void Move(T aItem, uint aIndex)
        {
            iWatchableThread.Execute(() =>
            {
                // IndexOf finds the first equal item, so with duplicates the first one moves.
                // Example: for [A, B, C], Move(A, 2) removes from 0 giving [B, C], then inserts at
                // 2 giving [B, C, A], and watchers get (A, 0, 2).
                int from = iItems.IndexOf(aItem);
                iItems.RemoveAt(from);
                iItems.Insert((int)aIndex, aItem);

                foreach (IOrderedWatcher<T> watcher in iWatchers.ToArray())
                {
                    watcher.OrderedMove(aItem, (uint)from, aIndex);
                }
            });
        }

        public void Remove(T aItem)
        {
            iWatchableThread.Execute(() =>
            {
                // As in Move, the first equal item is removed, and its old index is what watchers
                // receive.
                int index = iItems.IndexOf(aItem);
                iItems.RemoveAt(index);

                foreach (IOrderedWatcher<T> watcher in iWatchers.ToArray())
                {
                    watcher.OrderedRemove(aItem, (uint)index);
                }
            });
        }

        /// <summary>
        /// Removes every item, last first.
        /// </summary>
        public void Clear()
        {
            iWatchableThread.Execute(() =>
            {
                // Removing from the end means no other item shifts, so each watcher gets removes
                // at the last index, counting down to 0.
                while (iItems.Count > 0)
                {
                    Remove(iItems[iItems.Count - 1]);
                }
            });
        }

        public virtual void Dispose()
        {
            // Watchers are dropped without a call to OrderedClose.
            iWatchableThread.Execute(() => iWatchers.Clear());
        }
    }
}
