/*
 * Wraps a media server engine and its watchable values so callers on other threads reach them
 * through one watchable thread. The SafeWatchable wrappers pass reads of the thread, value and id
 * straight through, but run watcher registration, and the copying of ordered or unordered Values,
 * inside the thread's Execute. SafeEngine builds an Engine with that thread and a lock-based sync
 * action, then sends most state changes to the thread through private Schedule helpers that block
 * until the action has run; other members call the engine directly.
 */
using CyreTro.Http;
using CyreTro.MediaServer;
using CyreTro.Os.App;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Wraps a single watchable value; Value, Id and WatchableThread are read directly from the
    /// inner watchable, while watcher changes go through its thread.
    /// </summary>
    public class SafeWatchable<T>: IWatchable<T>
    {
        /// <summary>
        /// Inner watchable; every member forwards to it, and its WatchableThread is the thread used
        /// for watcher changes.
        /// </summary>
        private readonly IWatchable<T> iWatchable;

        public SafeWatchable(IWatchable<T> aWatchable)
        {
            this.iWatchable = aWatchable;
        }

        public IWatchableThread WatchableThread
        {
            get
            {
                return iWatchable.WatchableThread;
            }
        }

        public T Value
        {
            get
            {
                return iWatchable.Value;
            }
        }

        public string Id
        {
            get
            {
                return iWatchable.Id;
            }
        }

        public void AddWatcher(IWatcher<T> aWatcher)
        {
            // Adding runs on the watchable's own thread, so the watcher list is only changed there
            // and not from the calling thread.
            this.iWatchable.WatchableThread.Execute(() => this.iWatchable.AddWatcher(aWatcher));
        }

        public void RemoveWatcher(IWatcher<T> aWatcher)
        {
            // Removal takes the same path as AddWatcher, so both changes to the watcher list
            // happen on the one thread.
            this.iWatchable.WatchableThread.Execute(() => this.iWatchable.RemoveWatcher(aWatcher));
        }
    }

    /// <summary>
    /// Ordered counterpart of SafeWatchable; besides watcher changes, it takes its Values snapshot
    /// on the watchable thread.
    /// </summary>
    public class SafeWatchableOrdered<T> : IWatchableOrdered<T>
    {
        private readonly IWatchableOrdered<T> iWatchable;

        public SafeWatchableOrdered(IWatchableOrdered<T> aWatchable)
        {
            this.iWatchable = aWatchable;
        }

        public IWatchableThread WatchableThread
        {
            get
            {
                return iWatchable.WatchableThread;
            }
        }

        public void AddWatcher(IOrderedWatcher<T> aWatcher)
        {
            // Registration is handed to the inner watchable's thread, as in SafeWatchable.
            this.iWatchable.WatchableThread.Execute(() => this.iWatchable.AddWatcher(aWatcher));
        }

        public void RemoveWatcher(IOrderedWatcher<T> aWatcher)
        {
            this.iWatchable.WatchableThread.Execute(() => this.iWatchable.RemoveWatcher(aWatcher));
        }

        public IEnumerable<T> Values
        {
            get
            {
                List<T> result = null;

                // The list is built inside the delegate given to Execute and read once Execute
                // returns; ToList hands the caller a copy, so later changes to the inner
                // collection do not show up in an enumeration already returned.
                this.WatchableThread.Execute(() => result = this.iWatchable.Values.ToList());

                return result;
            }
        }
    }

    /// <summary>
    /// Unordered counterpart with the same shape as SafeWatchableOrdered: watcher changes and the
    /// Values copy run on the watchable thread.
    /// </summary>
    public class SafeWatchableUnordered<T> : IWatchableUnordered<T>
    {
        private readonly IWatchableUnordered<T> iWatchable;

        public SafeWatchableUnordered(IWatchableUnordered<T> aWatchable)
        {
            this.iWatchable = aWatchable;
        }

        public IWatchableThread WatchableThread
        {
            get
            {
                return iWatchable.WatchableThread;
            }
        }

        public void AddWatcher(IUnorderedWatcher<T> aWatcher)
        {
            this.iWatchable.WatchableThread.Execute(() => this.iWatchable.AddWatcher(aWatcher));
        }

        public void RemoveWatcher(IUnorderedWatcher<T> aWatcher)
        {
            this.iWatchable.WatchableThread.Execute(() => this.iWatchable.RemoveWatcher(aWatcher));
        }

        public IEnumerable<T> Values
        {
            get
            {
                List<T> result = null;

                // Same snapshot pattern as the ordered wrapper: copy on the watchable thread,
                // return the copy.
                this.WatchableThread.Execute(() => result = this.iWatchable.Values.ToList());

                return result;
            }
        }
    }

    /// <summary>
    /// Facade over Engine that exposes the same manager interfaces; each member either forwards
    /// directly, schedules without waiting, or schedules and waits for the result.
    /// </summary>
    public class SafeEngine
        : IBrowseTreeManager
        , IMediaAppManager
        , IHttpManager
        , IItunesManager
        , IUpnpManager
        , IQueryManager
        , IBrowseManager
        , IBrowseTree
        , IMediaShellFactory
        , IDisposable
    {
        /// <summary>
        /// Thread that scheduled engine changes run on; the same instance is given to Engine.
        /// </summary>
        private readonly IWatchableThread iWatchableThread;

        private readonly Engine iEngine;

        /// <summary>
        /// Convenience constructor supplying a default icon path and a default iTunes library file
        /// at MyMusic\iTunes\iTunes Music Library.xml under the user's music folder.
        /// </summary>
        public SafeEngine(IWatchableThread aWatchableThread,
                          string aGitUri,
                          string aManufacturer,
                          string aManufacturerUrl,
                          string aModel,
                          string aModelUrl,
                          string aPresentationUrl,
                          string aDataRoot,
                          string aAppRoot)
            : this(aWatchableThread, aGitUri, aManufacturer, aManufacturerUrl, aModel, aModelUrl, aPresentationUrl, aDataRoot, aAppRoot, "cyretro.org.mediaserver/cyretro.png", Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes"), "iTunes Music Library.xml"))
        {
        }

        /// <summary>
        /// Full constructor; nothing is started here, Start must be called separately.
        /// </summary>
        public SafeEngine(IWatchableThread aWatchableThread,
                          string aGitUri,
                          string aManufacturer,
                          string aManufacturerUrl,
                          string aModel,
                          string aModelUrl,
                          string aPresentationUrl,
                          string aDataRoot,
                          string aAppRoot,
                          string aIconPath,
                          String aDefaultItunesLocation)
        {
            this.iWatchableThread = aWatchableThread;

            // One lock object shared by every call of the sync action below, so two actions run
            // through sync never overlap.
            var gdiLock = new Object();
            // Engine receives this as a way to run a piece of work under gdiLock; the lock belongs
            // to this constructor and is reachable only through the delegate.
            Action<Action> sync = (action) => { lock (gdiLock) { action(); } };

            this.iEngine = new Engine(aWatchableThread, sync, aGitUri, aManufacturer, aManufacturerUrl, aModel, aModelUrl, aPresentationUrl, aDataRoot, aAppRoot, aIconPath, aDefaultItunesLocation);
        }

        /// <summary>
        /// Runs aAction on the watchable thread and blocks the calling thread until it finishes.
        /// </summary>
        private void Schedule(Action aAction)
        {
            TaskCompletionSource<Boolean> tcs = new TaskCompletionSource<Boolean>();

            this.iWatchableThread.Schedule(() =>
            {
                try
                {
                    aAction();
                    // The true value is never read; completing the task is what releases the
                    // waiting caller.
                    tcs.SetResult(true);
                }
                catch (Exception e)
                {
                    // A failure is stored in the task instead of escaping on the watchable thread,
                    // so it reaches the caller instead.
                    tcs.SetException(e);
                }
            });

            // Wait rethrows a stored exception wrapped in an AggregateException, so callers see a
            // failure in the engine as that wrapper.
            tcs.Task.Wait();
        }

        /// <summary>
        /// Variant for engine calls that report success; the Boolean from aAction is carried back
        /// through the task.
        /// </summary>
        private Boolean Schedule(Func<Boolean> aAction)
        {
            TaskCompletionSource<Boolean> tcs = new TaskCompletionSource<Boolean>();

            this.iWatchableThread.Schedule(() =>
            {
                try
                {
                    // If aAction throws, SetResult is never reached and the catch stores the
                    // exception instead.
                    tcs.SetResult(aAction());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });

            // Reading Result both blocks until the action has run and rethrows a stored failure as
            // an AggregateException.
            return tcs.Task.Result;
        }


        public void Start()
        {
            // Called directly on the caller's thread, not through the watchable thread.
            this.iEngine.Start();
        }


        // IBrowseTreeManager
        public IWatchable<String> FriendlyName
        {
            get
            {
                return this.iEngine.FriendlyName;
            }
        }

        public void SetFriendlyName(String aName)
        {
            // Scheduled without waiting: the call returns before the name is set, and an exception
            // thrown by the engine is not reported back here.
            this.iWatchableThread.Schedule(() => this.iEngine.SetFriendlyName(aName));
        }

        public IWatchable<String> VariousArtistsText
        {
            get
            {
                return this.iEngine.VariousArtistsText;
            }
        }

        public void SetVariousArtistsText(String aValue)
        {
            // Same fire-and-forget scheduling as SetFriendlyName, so the new text may not be
            // visible yet when this returns.
            this.iWatchableThread.Schedule(() => this.iEngine.SetVariousArtistsText(aValue));
        }

        public IWatchableUnordered<IWatchable<IFolderStatus>> Folders
        {
            get
            {
                return this.iEngine.Folders;
            }
        }

        public void Add(string aFolder, Boolean aRemovable)
        {
            // Blocks until the engine has added the folder; the Folders collection can be watched
            // for the change.
            this.Schedule(() => this.iEngine.Add(aFolder, aRemovable));
        }

        public void Remove(String aFolder)
        {
            this.Schedule(() => this.iEngine.Remove(aFolder));
        }

        public void Scan(string aFolder)
        {
            this.Schedule(() => this.iEngine.Scan(aFolder));
        }


        // IMediaAppManager
        public IWatchable<Boolean> BrowseTreeEnabled
        {
            get
            {
                return this.iEngine.BrowseTreeEnabled;
            }
        }

        public void SetBrowseTreeEnabled(Boolean aValue)
        {
            // Each remaining setter on this facade waits for the engine in the same way, so a
            // failure surfaces to the caller.
            this.Schedule(() => this.iEngine.SetBrowseTreeEnabled(aValue));
        }

        public IWatchable<Boolean> MediaAppsEnabled
        {
            get
            {
                return this.iEngine.MediaAppsEnabled;
            }
        }

        public IWatchableOrdered<IWatchable<IMediaAppStatus>> MediaApps
        {
            get
            {
                return this.iEngine.MediaApps;
            }
        }

        public void SetMediaAppsEnabled(Boolean aValue)
        {
            this.Schedule(() => this.iEngine.SetMediaAppsEnabled(aValue));
        }

        public void SetMediaAppEnabled(String aId, Boolean aValue)
        {
            this.Schedule(() => this.iEngine.SetMediaAppEnabled(aId, aValue));
        }

        public void RefreshMediaApp(String aId)
        {
            this.Schedule(() => this.iEngine.RefreshMediaApp(aId));
        }

        public void RefreshMediaAppGit()
        {
            this.Schedule(() => this.iEngine.RefreshMediaAppGit());
        }

        // IHttpManager

        public void AddHttpHandler(String aPath, Func<IHttpEnvironment, Task> aHandler)
        {
            // Handler registration goes straight to the engine on the caller's thread, without the
            // watchable thread.
            this.iEngine.AddHttpHandler(aPath, aHandler);
        }

        public void RemoveHttpHandler(String aPath)
        {
            this.iEngine.RemoveHttpHandler(aPath);
        }

        public IWatchable<String> HttpPort
        {
            get
            {
                return this.iEngine.HttpPort;
            }
        }

        public void SetHttpPort(String aValue)
        {
            this.Schedule(() => this.iEngine.SetHttpPort(aValue));
        }


        // IItunesManager
        public IWatchable<Boolean> ItunesEnabled
        {
            get
            {
                return this.iEngine.ItunesEnabled;
            }
        }

        public IWatchable<IItunesStatus> ItunesStatus
        {
            get
            {
                return this.iEngine.ItunesStatus;
            }
        }

        public String ItunesDefaultLocation
        {
            get
            {
                return this.iEngine.ItunesDefaultLocation;
            }
        }


        public void SetItunesEnabled(Boolean aValue)
        {
            this.Schedule(() => this.iEngine.SetItunesEnabled(aValue));
        }


        public void SetItunesLocation(String aValue)
        {
            this.Schedule(() => this.iEngine.SetItunesLocation(aValue));
        }

        public void RefreshItunes()
        {
            this.Schedule(() => this.iEngine.RefreshItunes());
        }

        // IUpnpManager

        public IWatchableOrdered<IWatchable<ISubnetStatus>> UpnpSubnets
        {
            get
            {
                return this.iEngine.UpnpSubnets;
            }
        }

        public void SetUpnpSubnet(String aId)
        {
            this.Schedule(() => this.iEngine.SetUpnpSubnet(aId));
        }


        // IQueryManager

        public ITagManager TagManager
        {
            get { return this.iEngine.TagManager; }
        }

        public Boolean SetQueryPort(String aValue)
        {
            // Returns the engine's Boolean result once the port change has run on the watchable
            // thread.
            return this.Schedule(() => this.iEngine.SetQueryPort(aValue));
        }

        public IWatchable<String> QueryPort
        {
            get
            {
                return this.iEngine.QueryPort;
            }
        }

        public IEnumerable<IDatum> Query(IRequest aRequest)
        {
            // Queries run directly on the caller's thread; only the setters are marshalled.
            return this.iEngine.Query(aRequest);
        }

        public IEnumerable<IDatum> Query(String aRequest)
        {
            return this.iEngine.Query(aRequest);
        }



        // IBrowseManager
        public Boolean SetBrowsePort(String aValue)
        {
            return this.Schedule(() => this.iEngine.SetBrowsePort(aValue));
        }

        public IWatchable<String> BrowsePort
        {
            get
            {
                return this.iEngine.BrowsePort;
            }
        }

        public IBrowseSession CreateBrowseSession()
        {
            return this.iEngine.CreateBrowseSession();
        }

        // IBrowseTree
        public IWatchableOrdered<IBrowseChild> BrowseTree
        {
            get
            {
                return this.iEngine.BrowseTree;
            }
        }

        public Boolean AddBrowseChild(String aName, String aMap)
        {
            // Add, move and remove each wait for the engine and return its Boolean answer.
            return this.Schedule(() => this.iEngine.AddBrowseChild(aName, aMap));
        }

        public Boolean MoveBrowseChild(uint aFrom, uint aTo)
        {
            return this.Schedule(() => this.iEngine.MoveBrowseChild(aFrom, aTo));
        }

        public Boolean RemoveBrowseChild(uint aIndex)
        {
            return this.Schedule(() => this.iEngine.RemoveBrowseChild(aIndex));
        }

        public void ClearBrowseTree()
        {
            // Waits for the engine to clear the tree, but returns nothing to report.
            this.Schedule(() => this.iEngine.ClearBrowseTree());
        }


        // IMediaShellFactory
        public IMediaShell CreateMediaShell(TextReader aReader, TextWriter aWriter)
        {
            // Shell creation is forwarded directly; the reader and writer go to the engine
            // unchanged.
            return this.iEngine.CreateMediaShell(aReader, aWriter);
        }

        public String Udn
        {
            get
            {
                return this.iEngine.Udn;
            }
        }

        public IUpnpBrowsable UpnpBrowsable
        {
            get
            {
                return this.iEngine.UpnpBrowsable;
            }
        }

        // IDisposable
        public void Dispose()
        {
            // Disposes the engine directly on the caller's thread.
            this.iEngine.Dispose();
        }
    }

    public static class SafeEngineExtensions
    {
        /// <summary>
        /// Runs aAction with the watchable's current value on the watchable's own thread, so the
        /// value is read there and not on the caller's thread.
        /// </summary>
        public static void Locked<T> (this IWatchable<T> aWatchable, Action<T> aAction)
        {
            aWatchable.WatchableThread.Execute(() => aAction(aWatchable.Value));
        }
    }
}
