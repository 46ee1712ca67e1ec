using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A value that tells its watchers when it opens to them, changes and closes to them.
    /// </summary>
    public interface IWatchable<T>
    {
        IWatchableThread WatchableThread { get; }
        string Id { get; }
        T Value { get; }
        void AddWatcher(IWatcher<T> aWatcher);
        void RemoveWatcher(IWatcher<T> aWatcher);
    }

    public interface IWatcher<T>
    {
        void ItemOpen(string aId, T aValue);
        void ItemUpdate(string aId, T aValue, T aPrevious);
        void ItemClose(string aId, T aValue);
    }

    /// <summary>
    /// Holds one value. Watchers are added, removed and told of updates on the watchable thread:
    /// AddWatcher calls ItemOpen and RemoveWatcher calls ItemClose before returning.
    /// </summary>
    public class Watchable<T> : IWatchable<T>, IDisposable
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly string iId;
        private readonly List<IWatcher<T>> iWatchers;
        private T iValue;

        public Watchable(IWatchableThread aWatchableThread, string aId, T aValue)
        {
            iWatchableThread = aWatchableThread;
            iId = aId;
            iValue = aValue;
            iWatchers = new List<IWatcher<T>>();
        }

        public IWatchableThread WatchableThread
        {
            get { return iWatchableThread; }
        }

        public string Id
        {
            get { return iId; }
        }

        public T Value
        {
            get { return iValue; }
        }

        public void AddWatcher(IWatcher<T> aWatcher)
        {
            iWatchableThread.Execute(() =>
            {
                iWatchers.Add(aWatcher);
                aWatcher.ItemOpen(iId, iValue);
            });
        }

        public void RemoveWatcher(IWatcher<T> aWatcher)
        {
            iWatchableThread.Execute(() =>
            {
                if (iWatchers.Remove(aWatcher))
                {
                    aWatcher.ItemClose(iId, iValue);
                }
            });
        }

        /// <summary>
        /// Sets the value and, when it differs from the one before, calls ItemUpdate(id, new, previous) on each
        /// watcher.
        /// </summary>
        public void Update(T aValue)
        {
            iWatchableThread.Execute(() =>
            {
                T previous = iValue;
                if (EqualityComparer<T>.Default.Equals(previous, aValue))
                {
                    return;
                }
                iValue = aValue;

                foreach (IWatcher<T> watcher in iWatchers.ToArray())
                {
                    watcher.ItemUpdate(iId, aValue, previous);
                }
            });
        }

        public void Dispose()
        {
            iWatchableThread.Execute(() => iWatchers.Clear());
        }
    }

    /// <summary>
    /// Watches one watchable through its callbacks: aOnOpen with the value it opens with (may be
    /// null), aOnChange with (new, previous) on each update and aOnClose with the value it closes
    /// with (may be null).
    /// </summary>
    public class Watcher<T> : IWatcher<T>, IDisposable
    {
        private readonly Action<T> iOnOpen;
        private readonly Action<T, T> iOnChange;
        private readonly Action<T> iOnClose;
        private IWatchable<T> iWatchable;

        public Watcher(Action<T> aOnOpen, Action<T, T> aOnChange, Action<T> aOnClose = null)
        {
            iOnOpen = aOnOpen;
            iOnChange = aOnChange;
            iOnClose = aOnClose;
        }

        public void Watch(IWatchable<T> aWatchable)
        {
            iWatchable = aWatchable;
            aWatchable.WatchableThread.Execute(() => aWatchable.AddWatcher(this));
        }

        public void ItemOpen(string aId, T aValue)
        {
            if (iOnOpen != null)
            {
                iOnOpen(aValue);
            }
        }

        public void ItemUpdate(string aId, T aValue, T aPrevious)
        {
            iOnChange(aValue, aPrevious);
        }

        public void ItemClose(string aId, T aValue)
        {
            if (iOnClose != null)
            {
                iOnClose(aValue);
            }
        }

        /// <summary>
        /// Stops watching; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            IWatchable<T> watchable = iWatchable;
            iWatchable = null;

            if (watchable != null)
            {
                watchable.WatchableThread.Execute(() => watchable.RemoveWatcher(this));
            }
        }
    }
}
