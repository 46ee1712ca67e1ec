/*
 * Keeps a set of media apps in step with one branch of a git repository. Each top-level .xsl file
 * on that branch becomes a handler; the handler's status is published in this ordered watchable
 * list, and its home container sits under a shared root browse node. The constructor opens the
 * repository, builds handlers from the current commit and queues a fetch on the processing thread.
 * Each fetch updates, adds or removes handlers, then rearms a one-shot timer for the next fetch a
 * day later. Public calls and fetch results share iLock, and browse and HTTP lookups are handed on
 * to the node manager and the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using CyreTro.Http;
using CyreTro.Os.App;
using CyreTro.Git;

namespace CyreTro.MediaServer.Server
{
    public interface IMediaAppManager
    {
        IWatchable<bool> MediaAppsEnabled { get; }
        IWatchableOrdered<IWatchable<IMediaAppStatus>> MediaApps { get; }
        void SetMediaAppsEnabled(bool aValue);
        void SetMediaAppEnabled(string aId, bool aValue);
        void RefreshMediaApp(string aId);
        void RefreshMediaAppGit();
    }

    public class MediaAppManager : WatchableOrdered<IWatchable<IMediaAppStatus>>, IMediaAppManager, IBrowsable, IHttpResourceLocator
    {
        private const string kId = "mediaapp";
        /// <summary>
        /// This is 24 hours in milliseconds (86,400,000) and is used as the one-shot delay between
        /// fetches.
        /// </summary>
        private const uint kFetchTimeoutMs = 24 * 60 * 60 * 1000;
        private const string kBranchName = "master";
        /// <summary>
        /// Id of the root browse node, which is removed and re-added under this same id whenever it
        /// is rebuilt.
        /// </summary>
        private const string kHomeNodeId = "";

        private readonly string iDataRoot;
        private readonly string iUri;
        private readonly ITagManager iTagManager;
        private readonly IImageResourceLocator iImageResourceLocator;

        /// <summary>
        /// Guards the handler map, enabled changes, node-manager calls and iDispose against
        /// concurrent use by public calls and by the fetch running on the processing thread.
        /// </summary>
        private readonly object iLock;
        private readonly ProcessingThread iProcessingThread;
        private readonly BrowsableNodeManager iBrowsableNodeManager;
        /// <summary>
        /// The timer is created without a due time, so it stays idle until Fetch or
        /// RefreshMediaAppGit arms it. Every arming uses an Infinite period, so each arming fires
        /// at most once.
        /// </summary>
        private readonly Timer iFetchTimer;
        private readonly Settings iSettings;

        private Watchable<bool> iEnabled;
        private IRepository iRepository;
        private IDictionary<string, IMediaAppHandler> iMediaAppHandlers;
        /// <summary>
        /// Set under iLock in Dispose. It stops later timer rearming and makes a fetch that has not
        /// yet applied its changes skip them.
        /// </summary>
        private bool iDispose;

        public MediaAppManager(string aDataRoot, IWatchableThread aWatchableThread, string aUri, ITagManager aTagManager, IImageResourceLocator aImageResourceLocator)
            : base(aWatchableThread)
        {
            // Settings, the git clone and any app data passed to handlers all live under a
            // MediaApps folder inside the given data root.
            iDataRoot = Path.Combine(aDataRoot, "MediaApps");
            iUri = aUri;
            iImageResourceLocator = aImageResourceLocator;
            iTagManager = aTagManager;

            iLock = new object();
            iProcessingThread = new ProcessingThread();
            iBrowsableNodeManager = new BrowsableNodeManager(kId);
            iFetchTimer = new Timer(FetchTimerExpired);

            iSettings = new Settings(iDataRoot, CreateDefaultSettings());
            // Only the exact text "true" enables apps. The defaults supply "true" when nothing has
            // been stored.
            iEnabled = new Watchable<bool>(iWatchableThread, kId, iSettings["enabled"] == "true");
            iRepository = GitFactory.Open(iDataRoot, iUri, kBranchName);
            IBranch branch = iRepository.Branches[kBranchName];
            // An empty branch right after opening means nothing has been fetched yet, so one
            // blocking fetch is tried before handlers are built.
            if (branch.IsEmpty)
            {
                // Repository might have been empty.
                iRepository.Fetch();
                branch = iRepository.Branches[kBranchName];
            }

            if (!branch.IsEmpty)
            {
                iMediaAppHandlers = GetMediaAppHandlers(branch.Commit);
            }
            else
            {
                iMediaAppHandlers = new Dictionary<string, IMediaAppHandler>();
            }

            // List and browse-node changes run on the watchable thread. Status entries get indices
            // 0, 1, 2 and so on, in the dictionary's enumeration order.
            iWatchableThread.Execute(() =>
            {
                if (iEnabled.Value)
                {
                    AddHomeContainerLocked();
                }

                uint id = 0;
                foreach (IMediaAppHandler handler in iMediaAppHandlers.Values)
                {
                    Add(handler.Status, id++);
                }
            });

            iDispose = false;
            // The first fetch runs in the background. When it finishes, it arms the timer for the
            // next fetch.
            iProcessingThread.Schedule(Fetch);
        }

        private IDictionary<string, string> CreateDefaultSettings()
        {
            Dictionary<string, string> defaults = new Dictionary<string, string>();
            defaults["enabled"] = "true";
            return defaults;
        }

        /// <summary>
        /// Only entries in the commit's root tree whose extension is exactly ".xsl" are used; the
        /// comparison is case-sensitive, so ".XSL" is skipped. Dictionary.Add throws if two entries
        /// give the same app Id, and that exception leaves the constructor.
        /// </summary>
        private IDictionary<string, IMediaAppHandler> GetMediaAppHandlers(ICommit aCommit)
        {
            Dictionary<string, IMediaAppHandler> mediaAppHandlers = new Dictionary<string, IMediaAppHandler>();
            foreach (ITreeEntry item in aCommit.Tree.Items)
            {
                if (Path.GetExtension(item.Name) == ".xsl")
                {
                    MediaApp mediaApp = new MediaApp(item);
                    mediaAppHandlers.Add(mediaApp.Id, new MediaAppHandler(iDataRoot, iWatchableThread, iProcessingThread, mediaApp,
                                                                          iBrowsableNodeManager, iTagManager, iImageResourceLocator));
                }
            }

            return mediaAppHandlers;
        }

        /// <summary>
        /// This does the same scan as GetMediaAppHandlers but builds only the app definitions.
        /// Fetch can then compare them with the existing handlers before creating any new ones.
        /// </summary>
        private IDictionary<string, IMediaApp> GetMediaApps(ICommit aCommit)
        {
            Dictionary<string, IMediaApp> mediaApps = new Dictionary<string, IMediaApp>();
            foreach (ITreeEntry item in aCommit.Tree.Items)
            {
                if (Path.GetExtension(item.Name) == ".xsl")
                {
                    var mediaApp = new MediaApp(item);
                    mediaApps.Add(mediaApp.Id, mediaApp);
                }
            }

            return mediaApps;
        }

        /// <summary>
        /// The timer callback runs on a thread-pool thread. It only queues Fetch, so fetches stay
        /// serialised with other work on the processing thread.
        /// </summary>
        private void FetchTimerExpired(Object aState)
        {
            iProcessingThread.Schedule(Fetch);
        }

        #region BrowsableNodeModificationLocked

        private void AddHomeContainerLocked()
        {
            using (IAtomic transaction = iBrowsableNodeManager.CreateTransaction())
            {
                iBrowsableNodeManager.Add(transaction, new BrowsableNodeHome(kHomeNodeId, iMediaAppHandlers.Values));
            }
        }

        /// <summary>
        /// Rebuilding the node re-reads which handlers are enabled, because BrowsableNodeHome
        /// filters only once when it is built. When apps are disabled nothing is rebuilt, so no
        /// root node appears.
        /// </summary>
        private void UpdateHomeContainerLocked()
        {
            if (iEnabled.Value)
            {
                using (IAtomic transaction = iBrowsableNodeManager.CreateTransaction())
                {
                    iBrowsableNodeManager.Remove(transaction, kHomeNodeId);
                    iBrowsableNodeManager.Add(transaction, new BrowsableNodeHome(kHomeNodeId, iMediaAppHandlers.Values));
                }
            }
        }

        private void RemoveHomeContainerLocked()
        {
            using (IAtomic transaction = iBrowsableNodeManager.CreateTransaction())
            {
                iBrowsableNodeManager.Remove(transaction, kHomeNodeId);
            }
        }

        #endregion

        public IWatchable<bool> MediaAppsEnabled
        {
            get { return iEnabled; }
        }

        public IWatchableOrdered<IWatchable<IMediaAppStatus>> MediaApps
        {
            get { return this; }
        }

        public void SetMediaAppsEnabled(bool aValue)
        {
            lock(iLock)
            {
                iEnabled.Update(aValue);
                if (aValue)
                {
                    AddHomeContainerLocked();
                }
                else
                {
                    RemoveHomeContainerLocked();
                }

                // The value is saved as the text "true" or "false", so the constructor restores
                // the same state on the next start.
                iSettings["enabled"] = aValue ? "true" : "false";
            }
        }

        public void SetMediaAppEnabled(string aId, bool aValue)
        {
            IMediaAppHandler handler;
            lock (iLock)
            {
                // Unknown ids are ignored. The root node is rebuilt only when the handler reports
                // a change.
                if (iMediaAppHandlers.TryGetValue(aId, out handler))
                {
                    if (handler.SetEnabled(aValue))
                    {
                        UpdateHomeContainerLocked();
                    }
                }
            }
        }

        public void RefreshMediaApp(string aId)
        {
            IMediaAppHandler handler;
            lock (iLock)
            {
                // Unknown ids are ignored. The refresh itself is left entirely to the handler.
                if (iMediaAppHandlers.TryGetValue(aId, out handler))
                {
                    handler.Refresh();
                }
            }
        }

        public void RefreshMediaAppGit()
        {
            lock(iLock)
            {
                if (!iDispose)
                {
                    // A due time of 0 makes the timer fire at once, queueing a fetch ahead of the
                    // daily schedule. After disposal has begun, the timer is left untouched.
                    iFetchTimer.Change(0, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs on the processing thread. The git fetch and the reading of the new commit happen
        /// outside iLock, so network work does not block public calls. When iRepository.Fetch
        /// returns false the handler set stays as it was, and only the timer is rearmed.
        /// </summary>
        private void Fetch()
        {
            if (iRepository.Fetch())
            {
                IBranch branch = iRepository.Branches[kBranchName];
                var mediaApps = GetMediaApps(branch.Commit);

                lock(iLock)
                {
                    if (!iDispose)
                    {
                        bool recreateHome = false;
                        // Example: with handlers {a, b} and a fetched commit holding {b, c}, b is
                        // updated in place, c gets a new handler whose status is appended at index
                        // 2 (the count before adding), and a is removed by the next pass.
                        foreach (KeyValuePair<string, IMediaApp> item in mediaApps)
                        {
                            IMediaAppHandler handler;
                            if (iMediaAppHandlers.TryGetValue(item.Key, out handler))
                            {
                                handler.Update(item.Value);
                            }
                            else
                            {
                                handler = new MediaAppHandler(iDataRoot, iWatchableThread, iProcessingThread, item.Value, iBrowsableNodeManager, iTagManager, iImageResourceLocator);
                                Add(handler.Status, iMediaAppHandlers.ElementCount());
                                iMediaAppHandlers.Add(item.Key, handler);
                                recreateHome = true;
                            }
                        }

                        // Removals are collected first because a dictionary cannot be changed
                        // while it is being enumerated.
                        Dictionary<string, IMediaAppHandler> removeList = new Dictionary<string, IMediaAppHandler>();
                        foreach (KeyValuePair<string, IMediaAppHandler> item in iMediaAppHandlers)
                        {
                            if (!mediaApps.ContainsKey(item.Key))
                            {
                                Remove(item.Value.Status);
                                removeList.Add(item.Key, item.Value);
                                recreateHome = true;
                            }
                        }

                        foreach (KeyValuePair<string, IMediaAppHandler> item in removeList)
                        {
                            // Each removed handler is deleted, then closed, following the order
                            // the handler contract gives for an app leaving the repository, and
                            // only then dropped from the map.
                            item.Value.Delete();
                            item.Value.Close();
                            iMediaAppHandlers.Remove(item.Key);
                            UpdateHomeContainerLocked();
                        }

                        // Additions and removals both set this flag, so the root node is rebuilt
                        // against the final handler set.
                        if (recreateHome)
                        {
                            UpdateHomeContainerLocked();
                        }
                    }
                }
            }
            // Rearms the one-shot timer for the next fetch in 24 hours, unless disposal has begun.
            lock (iLock)
            {
                if (!iDispose)
                {
                    iFetchTimer.Change(kFetchTimeoutMs, Timeout.Infinite);
                }
            }
        }

        #region IBrowsable

        public IBrowsableObject Metadata(string aId)
        {
            IBrowsableObject metadata;
            // The lookup runs under iLock so it does not interleave with a fetch that is
            // rebuilding nodes.
            lock (iLock)
            {
                metadata = iBrowsableNodeManager.Metadata(aId);
            }

            return metadata;
        }

        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            IEnumerable<IBrowsableObject> children;
            lock (iLock)
            {
                children = iBrowsableNodeManager.Children(aId);
            }

            return children;
        }

        /// <summary>
        /// Subscribers attach directly to the node manager's event, so that manager raises it and
        /// this class adds nothing.
        /// </summary>
        public event EventHandler<EventArgs> ContentsChanged
        {
            add { iBrowsableNodeManager.ContentsChanged += value; }
            remove { iBrowsableNodeManager.ContentsChanged -= value; }
        }

        #endregion

        /// <summary>
        /// The first path segment picks the handler by app id and the remaining segments go to it.
        /// For example, the path [id, x, y] reaches that handler as [x, y]. An empty path or an
        /// unknown id gives null, and the handler's own lookup runs outside iLock.
        /// </summary>
        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            if (aPath.Any())
            {
                IMediaAppHandler mediaAppHandler;
                lock (iLock)
                {
                    iMediaAppHandlers.TryGetValue(aPath.First(), out mediaAppHandler);
                }

                if (mediaAppHandler != null)
                {
                    return mediaAppHandler.Find(aPath.Skip(1), aQuery);
                }
            }

            return null;
        }

        /// <summary>
        /// The order matters. Disposal is flagged first so fetches stop rearming the timer, then
        /// the code waits for the timer to finish any callback. All handlers are closed before any
        /// is disposed, queued processing is drained, and the watchable list is torn down last.
        /// </summary>
        public override void Dispose()
        {
            lock (iLock)
            {
                iDispose = true;
            }

            using (ManualResetEvent wait = new ManualResetEvent(false))
            {
                // Timer.Dispose(WaitHandle) signals the event only after any running callback has
                // finished, so no new fetch can be queued afterwards.
                iFetchTimer.Dispose(wait);
                wait.WaitOne();
            }

            foreach (IMediaAppHandler mediaAppHandler in iMediaAppHandlers.Values)
            {
                mediaAppHandler.Close();
            }

            foreach (IMediaAppHandler mediaAppHandler in iMediaAppHandlers.Values)
            {
                mediaAppHandler.Dispose();
            }

            iProcessingThread.Dispose();

            base.Dispose();
        }
    }
}
