/*
 * Prints the state of watched values and collections to a TextWriter, both when they change and on
 * request. Each class subscribes in its constructor and unsubscribes in Dispose. The single-value
 * watchers print string, Boolean and IItunesStatus values directly. OrderedListWatcher and
 * UnorderedListWatcher subscribe to a collection, then to each watchable in it, keep the latest
 * value per Id, and pass item events to an IUnorderedListHandler. The folder, media app and subnet
 * shells are such handlers: they print adds, changes and removals prefixed with "!", and their
 * Show methods print a copy of the cached values.
 */
using System;
using System.Collections.Generic;
using System.IO;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Keeps the latest string from one watchable and prints each open and update, labelled with
    /// the given name. iLock makes lines from Show and lines from the watchable's callbacks come
    /// out one call at a time rather than interleaved.
    /// </summary>
    public class MediaShellStringWatcher : IWatcher<String>, IDisposable
    {
        readonly TextWriter iWriter;
        readonly String iName;
        readonly IWatchable<String> iWatchable;
        readonly Object iLock;

        /// <summary>
        /// Null until ItemOpen runs; Show then prints the name and an empty value, because
        /// composite formatting writes null as empty.
        /// </summary>
        String iValue;

        public MediaShellStringWatcher(TextWriter aWriter, String aName, IWatchable<String> aWatchable)
        {
            iWriter = aWriter;
            iName = aName;
            iWatchable = aWatchable;
            iLock = new Object();
            // Registration comes last, so if the watchable calls back during AddWatcher, every
            // field the callbacks use is already assigned.
            iWatchable.AddWatcher(this);
        }

        /// <summary>
        /// Each line is flushed at once, so output shows up immediately even on a buffered writer.
        /// </summary>
        private void WriteLine(String aMessage, params Object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void Show()
        {
            lock (iLock)
            {
                WriteLine("{0}: {1}", iName, iValue);
            }
        }

        public void ItemOpen(String aId, String aValue)
        {
            lock (iLock)
            {
                iValue = aValue;
                // For example, the name "Title" and the value "x" print "Title: x".
                WriteLine("{0}: {1}", iName, aValue);
            }
        }

        public void ItemUpdate(String aId, String aValue, String aPrevious)
        {
            lock (iLock)
            {
                iValue = aValue;
                // Prints the old and new values, for example "Title: a -> b".
                WriteLine("{0}: {1} -> {2}", iName, aPrevious, aValue);
            }
        }

        /// <summary>
        /// Closing leaves iValue unchanged, so Show keeps printing the last value received.
        /// </summary>
        public void ItemClose(String aId, String aValue)
        {
        }

        public void Dispose()
        {
            iWatchable.RemoveWatcher(this);
        }
    }


    /// <summary>
    /// Reports only changes of a Boolean flag. Open and close print nothing, and there is no cached
    /// value or Show.
    /// </summary>
    public class MediaShellEnabledWatcher : IWatcher<Boolean>, IDisposable
    {
        readonly TextWriter iWriter;
        readonly String iName;
        readonly IWatchable<Boolean> iEnabled;
        
        public MediaShellEnabledWatcher(TextWriter aWriter, String aName, IWatchable<Boolean> aEnabled)
        {
            iWriter = aWriter;
            iName = aName;
            iEnabled = aEnabled;
            iEnabled.AddWatcher(this);
        }

        private void WriteLine(String aMessage, params Object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void ItemOpen(String aId, Boolean aValue)
        {

        }

        public void ItemUpdate(String aId, Boolean aValue, Boolean aPrevious)
        {
            // For example, the name "Disk" and a value of true print "! Disk Enabled: True".
            WriteLine("! {0} Enabled: {1}", iName, aValue);
        }

        public void ItemClose(String aId, Boolean aValue)
        {

        }

        public void Dispose()
        {
            iEnabled.RemoveWatcher(this);
        }
    }


    /// <summary>
    /// Caches the current status for Show. On each update it prints a header, then one line for
    /// each of IsRefreshing, LastScan and Location that differs from the previous status.
    /// </summary>
    public class MediaShellItunesWatcher : IWatcher<IItunesStatus>, IDisposable
    {
        readonly TextWriter iWriter;
        readonly IWatchable<IItunesStatus> iStatus;
        Object iLock;

        IItunesStatus iCurrent;

        public MediaShellItunesWatcher(TextWriter aWriter, IWatchable<IItunesStatus> aStatus)
        {
            iWriter = aWriter;
            iStatus = aStatus;

            iLock = new object();
            iStatus.AddWatcher(this);
        }

        /// <summary>
        /// Precondition: ItemOpen must have delivered a status first, because iCurrent starts as
        /// null and is dereferenced here.
        /// </summary>
        public void Show()
        {
            lock (iLock)
            {
                WriteLine("Itunes");
                WriteLine("Refreshing:     {0}", iCurrent.IsRefreshing);
                WriteLine("Last Scan:      {0}", iCurrent.LastScan);
                WriteLine("Location:       {0}", iCurrent.Location);
            }
        }

        private void WriteLine(String aMessage, params Object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void ItemOpen(String aId, IItunesStatus aValue)
        {
            iCurrent = aValue;
        }

        public void ItemUpdate(String aId, IItunesStatus aValue, IItunesStatus aPrevious)
        {
            lock (iLock)
            {
                WriteLine("! Itunes changed");

                iCurrent = aValue;

                // Only fields that differ are printed, so an update that changes none of the three
                // fields prints just the "! Itunes changed" header.
                if (iCurrent.IsRefreshing != aPrevious.IsRefreshing)
                {
                    WriteLine("! Refreshing:     {0}", iCurrent.IsRefreshing);
                }

                if (iCurrent.LastScan != aPrevious.LastScan)
                {
                    WriteLine("! Last Scan:      {0}", iCurrent.LastScan);
                }

                if (iCurrent.Location != aPrevious.Location)
                {
                    WriteLine("! Location:       {0}", iCurrent.Location);
                }
            }
        }

        public void ItemClose(String aId, IItunesStatus aValue)
        {

        }

        public void Dispose()
        {
            iStatus.RemoveWatcher(this);
        }
    }


    /// <summary>
    /// Watches at two levels: an ordered collection of watchables, and each member watchable as it
    /// is added. Positions are ignored (OrderedMove does nothing), so it can feed the same
    /// IUnorderedListHandler as the unordered variant.
    /// </summary>
    public class OrderedListWatcher<T> : IOrderedWatcher<IWatchable<T>>, IWatcher<T>, IDisposable
    {
        readonly IWatchableOrdered<IWatchable<T>> iCollection;
        readonly IUnorderedListHandler<T> iHandler;
        /// <summary>
        /// Members currently subscribed to, keyed by Id, so Dispose can unsubscribe from each one.
        /// Dictionary.Add throws ArgumentException if an Id is already present.
        /// </summary>
        readonly Dictionary<String, IWatchable<T>> iWatched;
        /// <summary>
        /// Latest value per Id, written by the item callbacks and copied by Snapshot.
        /// </summary>
        readonly Dictionary<String, T> iValues;
        /// <summary>
        /// Set to true by OrderedInitialised. Items opened before that go to the handler's
        /// Initialise, and later ones go to Add. This lets a handler stay quiet about the initial
        /// contents and report only later arrivals.
        /// </summary>
        Boolean iInitialised;
        /// <summary>
        /// Set by Dispose. Once true, updates and closes are no longer stored or forwarded, so an
        /// ItemClose that arrives during teardown is not reported as a removal.
        /// </summary>
        Boolean iDisposing;
        Object iLock;


        public OrderedListWatcher(IWatchableOrdered<IWatchable<T>> aCollection, IUnorderedListHandler<T> aHandler)
        {
            iCollection = aCollection;
            iHandler = aHandler;
            iWatched = new Dictionary<String, IWatchable<T>>();
            iValues = new Dictionary<String, T>();
            iInitialised = false;
            iDisposing = false;

            iLock = new Object();
            iCollection.AddWatcher(this);
        }

        /// <summary>
        /// Copies under the lock, so the caller can iterate the copy while callbacks keep changing
        /// iValues.
        /// </summary>
        public IDictionary<String, T> Snapshot()
        {
            IDictionary<String, T> snapshot;

            lock (iLock)
            {
                snapshot = new Dictionary<String, T>(iValues);
            }

            return (snapshot);
        }

        public void OrderedOpen()
        {

        }

        public void OrderedInitialised()
        {
            iInitialised = true;
        }

        public void OrderedAdd(IWatchable<T> aItem, UInt32 aIndex)
        {
            lock (iLock)
            {
                iWatched.Add(aItem.Id, aItem);
                aItem.AddWatcher(this);
            }
        }

        public void OrderedMove(IWatchable<T> aItem, UInt32 aFrom, UInt32 aTo)
        {

        }

        public void OrderedRemove(IWatchable<T> aItem, UInt32 aIndex)
        {
            lock (iLock)
            {
                // The item is unsubscribed before its entry is dropped from iWatched. Its cached
                // value is removed by ItemClose, not here.
                aItem.RemoveWatcher(this);
                iWatched.Remove(aItem.Id);
            }
        }

        public void OrderedClose()
        {

        }

        public void ItemOpen(String aId, T aValue)
        {
            // Example: an item opened before OrderedInitialised is stored and passed to
            // Initialise. An item opened afterwards is stored and passed to Add.
            iValues[aId] = aValue;

            if (iInitialised)
            {
                iHandler.Add(aId, aValue);
            }
            else
            {
                iHandler.Initialise(aId, aValue);
            }
        }

        public void ItemUpdate(String aId, T aValue, T aPrevious)
        {
            lock (iLock)
            {
                if (!iDisposing)
                {
                    iValues[aId] = aValue;
                    iHandler.Update(aId, aValue, aPrevious);
                }
            }
        }

        public void ItemClose(String aId, T aValue)
        {
            if (!iDisposing)
            {
                iValues.Remove(aId);
                iHandler.Remove(aId, aValue);
            }
        }

        public void Dispose()
        {
            // The collection subscription is dropped first. Then, under the lock, iDisposing is
            // set before the member subscriptions are removed, so callbacks raised during removal
            // are ignored. iWatched is not cleared here.
            iCollection.RemoveWatcher(this);

            lock (iLock)
            {
                iDisposing = true;

                foreach (KeyValuePair<String, IWatchable<T>> kvp in iWatched)
                {
                    kvp.Value.RemoveWatcher(this);
                }
            }
        }
    }


    /// <summary>
    /// Same as OrderedListWatcher, but over an unordered collection. Adds, removes, the
    /// iInitialised split, the Snapshot copy and the disposal order all work the same way.
    /// </summary>
    public class UnorderedListWatcher<T> : IUnorderedWatcher<IWatchable<T>>, IWatcher<T>, IDisposable
    {
        readonly IWatchableUnordered<IWatchable<T>> iCollection;
        readonly IUnorderedListHandler<T> iHandler;
        readonly Dictionary<String, IWatchable<T>> iWatched;
        readonly Dictionary<String, T> iValues;
        Boolean iInitialised;
        Boolean iDisposing;
        Object iLock;


        public UnorderedListWatcher(IWatchableUnordered<IWatchable<T>> aCollection, IUnorderedListHandler<T> aHandler)
        {
            iCollection = aCollection;
            iHandler = aHandler;
            iWatched = new Dictionary<String, IWatchable<T>>();
            iValues = new Dictionary<String, T>();
            iInitialised = false;
            iDisposing = false;

            iLock = new Object();
            iCollection.AddWatcher(this);
        }

        public IDictionary<String, T> Snapshot()
        {
            IDictionary<String, T> snapshot;

            lock (iLock)
            {
                snapshot = new Dictionary<String, T>(iValues);
            }

            return (snapshot);
        }

        public void UnorderedOpen()
        {

        }

        public void UnorderedInitialised()
        {
            iInitialised = true;
        }

        public void UnorderedAdd(IWatchable<T> aItem)
        {
            lock (iLock)
            {
                iWatched.Add(aItem.Id, aItem);
                aItem.AddWatcher(this);
            }
        }

        public void UnorderedRemove(IWatchable<T> aItem)
        {
            lock (iLock)
            {
                aItem.RemoveWatcher(this);
                iWatched.Remove(aItem.Id);
            }
        }

        public void UnorderedClose()
        {

        }

        public void ItemOpen(String aId, T aValue)
        {
            iValues[aId] = aValue;

            if (iInitialised)
            {
                iHandler.Add(aId, aValue);
            }
            else
            {
                iHandler.Initialise(aId, aValue);
            }
        }

        public void ItemUpdate(String aId, T aValue, T aPrevious)
        {
            lock (iLock)
            {
                if (!iDisposing)
                {
                    iValues[aId] = aValue;
                    iHandler.Update(aId, aValue, aPrevious);
                }
            }
        }

        public void ItemClose(String aId, T aValue)
        {
            if (!iDisposing)
            {
                iValues.Remove(aId);
                iHandler.Remove(aId, aValue);
            }
        }

        public void Dispose()
        {
            iCollection.RemoveWatcher(this);

            lock (iLock)
            {
                // iDisposing is set before unsubscribing from members, so any ItemUpdate or
                // ItemClose they raise while being removed is not passed to the handler.
                iDisposing = true;

                foreach (KeyValuePair<String, IWatchable<T>> kvp in iWatched)
                {
                    kvp.Value.RemoveWatcher(this);
                }
            }
        }
    }


    /// <summary>
    /// Prints folder status events through an UnorderedListHandler. Initialise does nothing, so
    /// folders present during the initial population are not announced; only later additions,
    /// changes and removals are printed.
    /// </summary>
    public class MediaShellFolderWatcher : IUnorderedListHandler<IFolderStatus>, IDisposable
    {
        readonly TextWriter iWriter;
        readonly UnorderedListWatcher<IFolderStatus> iWatcher;

        public MediaShellFolderWatcher(TextWriter aWriter, IWatchableUnordered<IWatchable<IFolderStatus>> aFolders)
        {
            iWriter = aWriter;
            // Passing this as the handler means every folder event goes through Add, Update or
            // Remove below.
            iWatcher = new UnorderedListWatcher<IFolderStatus>(aFolders, this);
        }

        /// <summary>
        /// Prints every cached folder, in the copy's enumeration order, without the "!" prefix.
        /// </summary>
        public void Show()
        {
            IDictionary<String, IFolderStatus> folders = iWatcher.Snapshot();

            foreach (KeyValuePair<String, IFolderStatus> kvp in folders)
            {
                Show(kvp.Key, kvp.Value, false);
            }
        }

        /// <summary>
        /// An Id that is not cached prints nothing.
        /// </summary>
        public void Show(String aId)
        {
            IDictionary<String, IFolderStatus> folders = iWatcher.Snapshot();
            IFolderStatus folder;

            if (folders.TryGetValue(aId, out folder))
            {
                Show(aId, folder, false);
            }
        }

        /// <summary>
        /// aEvent chooses between event output and a plain listing. Example: aEvent false with Id
        /// "f1" prints "Folder:       f1" and then four status lines with no prefix. With aEvent
        /// true, the header reads "! Folder Added: f1" and every line starts with "! ".
        /// </summary>
        public void Show(String aId, IFolderStatus aValue, Boolean aEvent)
        {
            String pre = aEvent ? "! " : "";

            if (aEvent)
            {
                WriteLine("{0}Folder Added: {1}", pre, aId);
            }
            else
            {
                WriteLine("{0}Folder:       {1}", pre, aId);
            }

            WriteLine("{0}Removable:    {1}", pre, aValue.Removable);
            WriteLine("{0}Present:      {1}", pre, aValue.Present);
            WriteLine("{0}Scanning:     {1}", pre, aValue.Scanning);
            WriteLine("{0}Removing:     {1}", pre, aValue.Removing);
        }

        private void WriteLine(String aMessage, params Object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void Initialise(String aId, IFolderStatus aValue)
        {
            
        }

        public void Add(String aId, IFolderStatus aValue)
        {
            Show(aId, aValue, true);
        }

        /// <summary>
        /// After the header, only fields that differ from aPrevious are printed. For example, if
        /// only Scanning changes from false to true, the output is the header plus "! Scanning:
        /// True".
        /// </summary>
        public void Update(String aId, IFolderStatus aValue, IFolderStatus aPrevious)
        {
            WriteLine("! Folder Changed: {0}", aId);

            if (aValue.Removable != aPrevious.Removable)
            {
                WriteLine("! Removable:      {0}", aValue.Removable);
            }

            if (aValue.Present != aPrevious.Present)
            {
                WriteLine("! Present:        {0}", aValue.Present);
            }

            if (aValue.Scanning != aPrevious.Scanning)
            {
                WriteLine("! Scanning:       {0}", aValue.Scanning);
            }

            if (aValue.Removing != aPrevious.Removing)
            {
                WriteLine("! Removing:       {0}", aValue.Removing);
            }
        }

        /// <summary>
        /// Only the Id is printed; the final value passed in is not used.
        /// </summary>
        public void Remove(String aId, IFolderStatus aValue)
        {
            WriteLine("! Folder Removed: {0}", aId);
        }

        public void Dispose()
        {
            iWatcher.Dispose();
        }
    }


    /// <summary>
    /// Prints media app status events from an ordered collection. The ordered watcher drops
    /// positions, so output and the Show order follow the cached dictionary, not the collection
    /// order.
    /// </summary>
    public class MediaShellMediaAppWatcher : IUnorderedListHandler<IMediaAppStatus>, IDisposable
    {
        readonly TextWriter iWriter;
        readonly OrderedListWatcher<IMediaAppStatus> iWatcher;


        public MediaShellMediaAppWatcher(TextWriter aWriter, IWatchableOrdered<IWatchable<IMediaAppStatus>> aMediaApps)
        {
            iWriter = aWriter;
            // Initialise does nothing, so apps present during the initial population are not
            // printed until Show is called.
            iWatcher = new OrderedListWatcher<IMediaAppStatus>(aMediaApps, this);
        }

        public void Show()
        {
            IDictionary<String, IMediaAppStatus> apps = iWatcher.Snapshot();

            foreach (KeyValuePair<String, IMediaAppStatus> kvp in apps)
            {
                Show(kvp.Key, kvp.Value, false);
            }
        }

        public void Show(String aId)
        {
            IDictionary<String, IMediaAppStatus> apps = iWatcher.Snapshot();
            IMediaAppStatus app;

            if (apps.TryGetValue(aId, out app))
            {
                Show(aId, app, false);
            }
        }

        /// <summary>
        /// Same layout as the folder listing, with five status lines. aEvent adds the "! " prefix
        /// and the "Media App Added" header.
        /// </summary>
        public void Show(String aId, IMediaAppStatus aValue, Boolean aEvent)
        {
            String pre = aEvent ? "! " : "";

            if (aEvent)
            {
                WriteLine("{0}Media App Added: {1}", pre, aId);
            }
            else
            {
                WriteLine("{0}Media App:   {1}", pre, aId);
            }

            WriteLine("{0}Name:        {1}", pre, aValue.Name);
            WriteLine("{0}Description: {1}", pre, aValue.Description);
            WriteLine("{0}Queued:      {1}", pre, aValue.IsQueued); 
            WriteLine("{0}Refreshing:  {1}", pre, aValue.IsRefreshing);
            WriteLine("{0}Enabled:     {1}", pre, aValue.IsEnabled);
        }

        private void WriteLine(String aMessage, params Object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void Initialise(String aId, IMediaAppStatus aValue)
        {
            
        }

        public void Add(String aId, IMediaAppStatus aValue)
        {
            Show(aId, aValue, true);
        }

        /// <summary>
        /// Each of the five fields is compared with aPrevious, and only those that differ are
        /// printed under the header.
        /// </summary>
        public void Update(String aId, IMediaAppStatus aValue, IMediaAppStatus aPrevious)
        {
            WriteLine("! Media App Changed: {0}", aId);

            if (aValue.Name != aPrevious.Name)
            {
                WriteLine("! Name:        {0}", aValue.Name);
            }

            if (aValue.Description != aPrevious.Description)
            {
                WriteLine("! Description: {0}", aValue.Description);
            }

            if (aValue.IsQueued != aPrevious.IsQueued)
            {
                WriteLine("! Queued:      {0}", aValue.IsQueued);
            }

            if (aValue.IsRefreshing != aPrevious.IsRefreshing)
            {
                WriteLine("! Refreshing:  {0}", aValue.IsRefreshing);
            }

            if (aValue.IsEnabled != aPrevious.IsEnabled)
            {
                WriteLine("! Enabled:     {0}", aValue.IsEnabled);
            }
        }

        public void Remove(String aId, IMediaAppStatus aValue)
        {
            WriteLine("! Media App Removed: {0}", aId);
        }

        public void Dispose()
        {
            iWatcher.Dispose();
        }
    }


    /// <summary>
    /// Prints subnet status events from an ordered collection, in the same way as the media app
    /// watcher, with two status fields: Name and Active.
    /// </summary>
    public class MediaShellSubnetWatcher : IUnorderedListHandler<ISubnetStatus>, IDisposable
    {
        readonly TextWriter iWriter;
        readonly OrderedListWatcher<ISubnetStatus> iWatcher;


        public MediaShellSubnetWatcher(TextWriter aWriter, IWatchableOrdered<IWatchable<ISubnetStatus>> aSubnets)
        {
            iWriter = aWriter;
            iWatcher = new OrderedListWatcher<ISubnetStatus>(aSubnets, this);
        }

        public void Show()
        {
            IDictionary<String, ISubnetStatus> subnets = iWatcher.Snapshot();

            foreach (KeyValuePair<String, ISubnetStatus> kvp in subnets)
            {
                Show(kvp.Key, kvp.Value, false);
            }
        }

        public void Show(String aId)
        {
            IDictionary<String, ISubnetStatus> subnets = iWatcher.Snapshot();
            ISubnetStatus subnet;

            if (subnets.TryGetValue(aId, out subnet))
            {
                Show(aId, subnet, false);
            }
        }

        /// <summary>
        /// Example: aEvent true with Id "s1" prints "! Subnet Added: s1", then the Name and Active
        /// lines, each starting with "! ".
        /// </summary>
        public void Show(String aId, ISubnetStatus aValue, Boolean aEvent)
        {
            String pre = aEvent ? "! " : "";

            if (aEvent)
            {
                WriteLine("{0}Subnet Added: {1}", pre, aId);
            }
            else
            {
                WriteLine("{0}Subnet:       {1}", pre, aId);
            }

            WriteLine("{0}Name:         {1}", pre, aValue.Name);
            WriteLine("{0}Active:       {1}", pre, aValue.Active);
        }

        private void WriteLine(String aMessage, params Object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void Initialise(String aId, ISubnetStatus aValue)
        {
            
        }

        public void Add(String aId, ISubnetStatus aValue)
        {
            Show(aId, aValue, true);
        }

        /// <summary>
        /// Name and Active are printed only when they differ from aPrevious, so an update with
        /// neither changed prints just the header.
        /// </summary>
        public void Update(String aId, ISubnetStatus aValue, ISubnetStatus aPrevious)
        {
            WriteLine("! Subnet Changed: {0}", aId);

            if (aValue.Name != aPrevious.Name)
            {
                WriteLine("! Name:           {0}", aValue.Name);
            }

            if (aValue.Active != aPrevious.Active)
            {
                WriteLine("! Active:         {0}", aValue.Active);
            }
        }

        public void Remove(String aId, ISubnetStatus aValue)
        {
            WriteLine("! Subnet Removed: {0}", aId);
        }

        public void Dispose()
        {
            iWatcher.Dispose();
        }
    }
}
