/*
 * Connects watchables to code and to page controls. Each binding registers itself as a watcher in
 * its constructor and removes itself in Dispose. Binding passes each opened or updated value to an
 * action. BindingOrdered keeps a list of controls that matches the container's children index for
 * index, creating them with the factory and disposing them on removal. BindingUnordered keeps
 * items sorted by a comparer in parallel with their controls, and publishes the item count as a
 * watchable.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Calls the action with the watchable's value now and on each change, until disposed.
    /// </summary>
    public class Binding<T> : IWatcher<T>, IDisposable
    {
        private readonly IWatchable<T> iWatchable;
        private readonly Action<T> iAction;

        public Binding(IWatchable<T> aWatchable, Action<T> aAction)
        {
            iWatchable = aWatchable;
            iAction = aAction;
            // Registration comes last, so any callback made from inside AddWatcher already finds
            // iAction set.
            iWatchable.AddWatcher(this);
        }

        public void ItemOpen(string aId, T aValue)
        {
            iAction(aValue);
        }

        public void ItemUpdate(string aId, T aValue, T aPrevious)
        {
            iAction(aValue);
        }

        /// <summary>
        /// Closing an item does not call the action, so the last value passed stays as the action
        /// left it.
        /// </summary>
        public void ItemClose(string aId, T aValue)
        {
        }

        public void Dispose()
        {
            iWatchable.RemoveWatcher(this);
        }
    }

    /// <summary>
    /// Keeps one control per item of an ordered list in a container, in list order. Removed items'
    /// controls are disposed.
    /// </summary>
    public class BindingOrdered<T> : IOrderedWatcher<T>, IDisposable
    {
        private readonly IWatchableOrdered<T> iWatchable;
        private readonly IContainerControl iContainer;
        private readonly Func<T, IControl> iFactory;
        /// <summary>
        /// Matches the container's children index for index, so moves and removals can find a
        /// control by its position.
        /// </summary>
        private readonly List<IControl> iControls;

        public BindingOrdered(IWatchableOrdered<T> aWatchable, IContainerControl aContainer, Func<T, IControl> aFactory)
        {
            iWatchable = aWatchable;
            iContainer = aContainer;
            iFactory = aFactory;
            iControls = new List<IControl>();
            iWatchable.AddWatcher(this);
        }

        public void OrderedOpen()
        {
        }

        public void OrderedInitialised()
        {
        }

        public void OrderedAdd(T aItem, uint aIndex)
        {
            IControl control = iFactory(aItem);
            // The list and the container are changed at the same index; an index past the end
            // makes List.Insert throw ArgumentOutOfRangeException.
            iControls.Insert((int)aIndex, control);
            iContainer.Insert(control, aIndex);
        }

        public void OrderedMove(T aItem, uint aFrom, uint aTo)
        {
            // For example, with [A,B,C] and a move from 0 to 2, removing A gives [B,C] and
            // inserting it at 2 gives [B,C,A]; the container receives the same two indices.
            IControl control = iControls[(int)aFrom];
            iControls.RemoveAt((int)aFrom);
            iControls.Insert((int)aTo, control);
            iContainer.Move(aFrom, aTo);
        }

        public void OrderedRemove(T aItem, uint aIndex)
        {
            IControl control = iControls[(int)aIndex];
            iControls.RemoveAt((int)aIndex);
            iContainer.Remove(aIndex);
            // The control is disposed only after it has left the container.
            control.Dispose();
        }

        public void OrderedClose()
        {
            // Removes from the end, so every index stays valid as the list shrinks; the item
            // argument is ignored, so default(T) is enough.
            while (iControls.Count > 0) {
                OrderedRemove(default(T), (uint)(iControls.Count - 1));
            }
        }

        public void Dispose()
        {
            // The watcher is removed first, so no callbacks arrive while the controls are being
            // disposed.
            iWatchable.RemoveWatcher(this);
            OrderedClose();
        }
    }

    /// <summary>
    /// Keeps one control per item of an unordered collection in a container, sorted by the
    /// comparer, and watches the number of items.
    /// </summary>
    public class BindingUnordered<T> : IUnorderedWatcher<T>, IDisposable
    {
        private readonly IWatchableUnordered<T> iWatchable;
        private readonly IContainerControl iContainer;
        private readonly Func<T, IControl> iFactory;
        private readonly IComparer<T> iComparer;
        /// <summary>
        /// iItems and iControls are parallel lists, both kept in comparer order.
        /// </summary>
        private readonly List<T> iItems;
        private readonly List<IControl> iControls;
        private readonly Watchable<uint> iCount;

        public BindingUnordered(IWatchableUnordered<T> aWatchable, IContainerControl aContainer, Func<T, IControl> aFactory, IComparer<T> aComparer)
        {
            iWatchable = aWatchable;
            iContainer = aContainer;
            iFactory = aFactory;
            iComparer = aComparer;
            iItems = new List<T>();
            iControls = new List<IControl>();
            // The count is created on the watched collection's thread and starts at 0.
            iCount = new Watchable<uint>(aWatchable.WatchableThread, "Count", 0);
            iWatchable.AddWatcher(this);
        }

        public IWatchable<uint> Count { get { return iCount; } }

        public void UnorderedOpen()
        {
        }

        public void UnorderedInitialised()
        {
        }

        public void UnorderedAdd(T aItem)
        {
            int index = 0;

            // A linear scan stops at the first item that compares greater, so equal items keep
            // their order of arrival. For example, adding 3 to [1,3,3,5] stops at index 3 and
            // gives [1,3,3,3,5].
            while (index < iItems.Count && iComparer.Compare(iItems[index], aItem) <= 0) {
                index++;
            }

            IControl control = iFactory(aItem);
            iItems.Insert(index, aItem);
            iControls.Insert(index, control);
            iContainer.Insert(control, (uint)index);
            // The count is published only after both lists and the container agree.
            iCount.Update((uint)iItems.Count);
        }

        public void UnorderedRemove(T aItem)
        {
            // IndexOf uses default equality and returns the first equal item. An item that is not
            // present gives -1, and then iControls[-1] throws ArgumentOutOfRangeException.
            int index = iItems.IndexOf(aItem);
            IControl control = iControls[index];
            iItems.RemoveAt(index);
            iControls.RemoveAt(index);
            iContainer.Remove((uint)index);
            control.Dispose();
            iCount.Update((uint)iItems.Count);
        }

        public void UnorderedClose()
        {
            while (iItems.Count > 0) {
                // Each pass removes the last item until none remain.
                UnorderedRemove(iItems[iItems.Count - 1]);
            }
        }

        public void Dispose()
        {
            iWatchable.RemoveWatcher(this);
            UnorderedClose();
            // The count's watchers see 0 before it is disposed, because UnorderedClose runs first.
            iCount.Dispose();
        }
    }

    /// <summary>
    /// A watchable tile: the value a tile view shows.
    /// </summary>
    public class WatchableTile<T> : Watchable<T>
    {
        /// <summary>
        /// Its watchable name is always "Tile".
        /// </summary>
        public WatchableTile(IWatchableThread aWatchableThread, T aValue)
            : base(aWatchableThread, "Tile", aValue)
        {
        }
    }
}
