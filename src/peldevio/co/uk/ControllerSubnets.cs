/*
 * Tracks the engine's UPnP subnets as an ordered list of watchables, plus the latest status
 * reported for each, and exposes them as display names and the index of the active one. The
 * constructor subscribes to the engine's subnet list, and its Ordered* calls keep that list in
 * order. OrderedAdd also subscribes to each item, so the item's Item* calls keep the status
 * dictionary, keyed by Id, up to date. Both collections are touched only under one lock, and
 * EventChanged fires after that lock is released on each change. Writing Current asks the engine
 * to switch subnet rather than changing anything locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;
using CyreTro.MediaServer.Server;

namespace peldevio.co.uk
{
    public class ControllerSubnets : IControllerSubnets, IOrderedWatcher<IWatchable<ISubnetStatus>>, IWatcher<ISubnetStatus>
    {
        /// <summary>
        /// Positions match the indices that the engine's ordered list reports, which OrderedMove
        /// and OrderedRemove rely on.
        /// </summary>
        private readonly List<IWatchable<ISubnetStatus>> iWatchableSubnetList;
        /// <summary>
        /// Filled by ItemOpen and emptied by ItemClose; a listed watchable with no entry yet shows
        /// as an empty name in Subnets.
        /// </summary>
        private readonly Dictionary<String, ISubnetStatus> iSubnets;
        /// <summary>
        /// Guards both collections and iCurrent as one unit, so Subnets and Current read a
        /// consistent pair.
        /// </summary>
        private readonly Object iLock;
        private readonly Engine iEngine;

        private Int32 iCurrent = -1;

        public ControllerSubnets(Engine aEngine)
        {
            iLock = new Object();
            iEngine = aEngine;
            iWatchableSubnetList = new List<IWatchable<ISubnetStatus>>();
            iSubnets = new Dictionary<String, ISubnetStatus>();
            iEngine.UpnpSubnets.AddWatcher(this);
        }

        public String[] Subnets
        {
            get
            {
                lock(iLock)
                {
                    // In iWatchableSubnetList order, so an index here is an index for Current.
                    return iWatchableSubnetList
                        .Select(w => { ISubnetStatus s; return (iSubnets.TryGetValue(w.Id, out s) && s != null) ? s.Name : String.Empty; })
                        .ToArray();
                }
            }
        }

        public Int32 Current
        {
            get
            {
                lock (iLock)
                {
                    // Found in iWatchableSubnetList order on each read, so it stays an index into
                    // Subnets however the list changes; -1 when no listed subnet is active.
                    return iWatchableSubnetList.FindIndex(w => { ISubnetStatus s; return iSubnets.TryGetValue(w.Id, out s) && s != null && s.Active; });
                }
            }
            set
            {
                lock(iLock)
                {
                    iCurrent = value;
                    // The value must be an index into iWatchableSubnetList; -1 or anything past
                    // the end makes the list indexer throw ArgumentOutOfRangeException. The engine
                    // is called while the lock is still held.
                    iEngine.SetUpnpSubnet(iWatchableSubnetList[iCurrent].Id);
                }
            }
        }

        private void OnEventChanged()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot make the call hit null.
            var eventHandler = EventChanged;
            
            if(eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> EventChanged;

        #region IOrderedWatcher<IWatchable<ISubnetStatus>> Members

        public void OrderedAdd(IWatchable<ISubnetStatus> aItem, uint aIndex)
        {
            lock (iLock)
            {
                iWatchableSubnetList.Insert((Int32)aIndex, aItem);
                aItem.AddWatcher(this);
                Console.WriteLine("Added watchable subnet: " + aItem.Id);
            }
            OnEventChanged();
        }

        public void OrderedClose()
        {
            lock (iLock)
            {
                // Drops every subnet and status at once, so Subnets becomes empty and Current
                // reads -1.
                iWatchableSubnetList.Clear();
                iSubnets.Clear();
            }
            OnEventChanged();
        }

        public void OrderedInitialised()
        {
            //We dont need to do anything here
        }

        public void OrderedMove(IWatchable<ISubnetStatus> aItem, uint aFrom, uint aTo)
        {
            lock (iLock)
            {
                // aTo indexes the list after removal: moving the first of [A, B, C] to 2 removes
                // it, leaving [B, C], then inserts it to give [B, C, A].
                iWatchableSubnetList.RemoveAt((Int32)aFrom);
                iWatchableSubnetList.Insert((Int32)aTo, aItem);
            }
            OnEventChanged();
        }

        public void OrderedOpen()
        {
            //We dont need to do anything here
        }

        public void OrderedRemove(IWatchable<ISubnetStatus> aItem, uint aIndex)
        {
            lock (iLock)
            {
                // Unsubscribes the watchable found at aIndex and then drops it from the list; its
                // status in iSubnets is not removed here.
                var watchable = iWatchableSubnetList[(Int32)aIndex];
                watchable.RemoveWatcher(this);
                iWatchableSubnetList.RemoveAt((Int32)aIndex);
            }
            OnEventChanged();
        }

        #endregion

        #region IWatcher<ISubnetStatus> Members

        public void ItemClose(string aId, ISubnetStatus aValue)
        {
            lock (iLock)
            {
                Console.WriteLine("ItemClose: " + aId);
                iSubnets.Remove(aId);
                if (aValue.Active)
                {
                    Console.WriteLine("Set current -1");
                    iCurrent = -1;
                }
            }
            OnEventChanged();
        }

        public void ItemOpen(string aId, ISubnetStatus aValue)
        {
            lock (iLock)
            {
                Console.WriteLine("ItemOpen: " + aId);
                // Add throws ArgumentException if aId is already present, so each Id must be
                // closed before it can open again.
                iSubnets.Add(aId, aValue);

                if(aValue.Active)
                {
                    // -1 if the Id is not in the list.
                    iCurrent = iWatchableSubnetList.FindIndex(s => s.Id == aId);
                    Console.WriteLine("Open current " + iCurrent);
                }

                Console.WriteLine("Added subnet: " + aId + ", " + aValue.Name + ", " + aValue.Active);
            }
            OnEventChanged();
        }

        public void ItemUpdate(string aId, ISubnetStatus aValue, ISubnetStatus aPrevious)
        {
            lock (iLock)
            {
                Console.WriteLine("ItemUpdate: " + aId);
                // The indexer replaces or inserts, so an update for an Id that never opened still
                // adds it.
                iSubnets[aId] = aValue;
                if (aValue.Active)
                {
                    iCurrent = iWatchableSubnetList.FindIndex(s => s.Id == aId);
                    Console.WriteLine("Update current " + iCurrent);
                }
            }
            OnEventChanged();
        }

        #endregion
    }
}
