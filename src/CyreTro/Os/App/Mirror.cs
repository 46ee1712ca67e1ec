using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Keeps a copy of an ordered watchable list that any thread can read.
    /// </summary>
    public interface IMirror<T> : IDisposable
    {
        event EventHandler Initialised;
        event EventHandler Changed;
        void Open();
        IEnumerable<T> Value { get; }
    }

    /// <summary>
    /// Open watches the list on its watchable thread; once it returns Value holds the list and
    /// Initialised has been raised. Each later add, move or remove replaces Value with a new copy
    /// and raises Changed.
    /// </summary>
    public class Mirror<T> : IMirror<T>, IOrderedWatcher<T>
    {
        private readonly IWatchableOrdered<T> iWatchable;
        private List<T> iItems;
        private IEnumerable<T> iValue;
        private bool iInitialised;

        public event EventHandler Initialised;
        public event EventHandler Changed;

        public Mirror(IWatchableOrdered<T> aWatchable)
        {
            iWatchable = aWatchable;
            iItems = new List<T>();
            iValue = new T[0];
        }

        public void Open()
        {
            iWatchable.AddWatcher(this);
        }

        public IEnumerable<T> Value
        {
            get { return iValue; }
        }

        private void Publish()
        {
            if (iInitialised)
            {
                iValue = iItems.ToArray();

                EventHandler changed = Changed;

                if (changed != null)
                {
                    changed(this, EventArgs.Empty);
                }
            }
        }

        public void OrderedOpen()
        {
        }

        public void OrderedInitialised()
        {
            iValue = iItems.ToArray();
            iInitialised = true;

            EventHandler initialised = Initialised;

            if (initialised != null)
            {
                initialised(this, EventArgs.Empty);
            }
        }

        public void OrderedAdd(T aItem, uint aIndex)
        {
            iItems.Insert((int)aIndex, aItem);
            Publish();
        }

        public void OrderedMove(T aItem, uint aFrom, uint aTo)
        {
            iItems.RemoveAt((int)aFrom);
            iItems.Insert((int)aTo, aItem);
            Publish();
        }

        public void OrderedRemove(T aItem, uint aIndex)
        {
            iItems.RemoveAt((int)aIndex);
            Publish();
        }

        public void OrderedClose()
        {
        }

        public void Dispose()
        {
            iWatchable.RemoveWatcher(this);
        }
    }
}
