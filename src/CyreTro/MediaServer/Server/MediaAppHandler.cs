/*
 * Keeps one media app's browse tree and on-disk copy in step with the app's source. Construction
 * creates per-app folders, reads or writes the enabled setting and registers a placeholder node;
 * when enabled, it also queues work on the processing thread. The first Process pass builds the
 * tree from cached or freshly transformed containers and shows progress as it goes. Later passes
 * download the whole tree into a Downloading folder, then swap it in for Active and replace the
 * nodes in one transaction. Flags are guarded by iLock, which long network and disk work releases.
 * A timer requeues refreshes, and Find serves cached artwork from Active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using CyreTro.Http;
using CyreTro.Os;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class MediaAppHandler : IMediaAppHandler, IHttpResourceLocator, IDisposable
    {
        /// <summary>
        /// This id is passed to Update whenever this app's top-level node is added or removed, as
        /// in Initialise and Delete.
        /// </summary>
        private const string kHomeNodeId = "";

        private readonly string iDataRoot;
        private readonly IWatchableThread iWatchableThread;
        private readonly ProcessingThread iProcessingThread;
        private readonly IBrowsableNodeManager iBrowsableNodeManager;
        private readonly ITagManager iTagManager;

        private BrowsableNodeContainer iHome;
        private readonly Watchable<IMediaAppStatus> iStatus;

        private readonly IImageResourceLocator iImageResourceLocator;

        private readonly string iActiveRoot;
        private readonly string iDownloadingRoot;
        private readonly string iDeletingRoot;

        private readonly string iSettings;

        /// <summary>
        /// Guards the flags and the current app. Process holds it for a whole pass, but
        /// InitialiseLocked and DownloadLocked release it around their I/O so Close, Delete and
        /// Find can proceed.
        /// </summary>
        private object iLock;
        private bool iClose;
        private bool iInitialised;
        private bool iDeleted;
        /// <summary>
        /// Set from scheduling until Process starts, so repeated requests schedule only one pass.
        /// </summary>
        private bool iQueued;
        private bool iRefreshing;
        private bool iEnabled;
        private Timer iDownloadTimer;
        private IMediaApp iMediaApp;
        /// <summary>
        /// The app version used in the current download pass. Download reads this rather than
        /// iMediaApp, so iMediaApp stays unchanged until the swap.
        /// </summary>
        private IMediaApp iMediaAppDownload;
        /// <summary>
        /// A changed app version passed to Update. The next pass downloads it, and it is cleared
        /// once it becomes iMediaApp.
        /// </summary>
        private IMediaApp iMediaAppUpdate;

        public MediaAppHandler(String aDataRoot, IWatchableThread aWatchableThread, ProcessingThread aProcessingThread, IMediaApp aMediaApp, IBrowsableNodeManager aBrowsableNodeManager, ITagManager aTagManager, IImageResourceLocator aImageResourceLocator)
        {
            // Each app gets its own folder under the data root, named by app id. It holds Active,
            // Downloading, Deleting and the settings file.
            iDataRoot = Path.Combine(aDataRoot, aMediaApp.Id);
            if (!Directory.Exists(iDataRoot))
                Directory.CreateDirectory(iDataRoot);

            iActiveRoot = Path.Combine(iDataRoot, "Active");
            if (!Directory.Exists(iActiveRoot))
                Directory.CreateDirectory(iActiveRoot);

            // Downloading is not created here; DownloadLocked deletes and recreates it on every
            // refresh.
            iDownloadingRoot = Path.Combine(iDataRoot, "Downloading");

            iDeletingRoot = Path.Combine(iDataRoot, "Deleting");
            // Deleting normally exists only briefly during a swap, so any copy present at start-up
            // is removed.
            if (Directory.Exists(iDeletingRoot))
                Directory.Delete(iDeletingRoot, true);

            iWatchableThread = aWatchableThread;
            iProcessingThread = aProcessingThread;
            iMediaApp = aMediaApp;
            iBrowsableNodeManager = aBrowsableNodeManager;
            iTagManager = aTagManager;
            iImageResourceLocator = aImageResourceLocator;

            iLock = new object();
            iClose = false;
            iInitialised = false;
            iDeleted = false;

            iDownloadTimer = new Timer(DownloadTimerExpired);

            // The placeholder is registered at once so the app appears before anything loads. Its
            // id equals the root node id that Initialise later replaces.
            HandlerBrowsableMediaApp h = new HandlerBrowsableMediaApp(iMediaApp);
            iHome = new BrowsableNodeContainer(h.Id);
            using (IAtomic t = iBrowsableNodeManager.CreateTransaction())
            {
                iBrowsableNodeManager.Add(t, h);
            }

            iSettings = Path.Combine(iDataRoot, "settings");
            iRefreshing = false;

            // iEnabled must be known before the status is created. iStatus must also be assigned
            // before EnqueueLocked, whose scheduled lambda updates it.
            ReadSettings();
            if (iEnabled)
            {
                iStatus = new Watchable<IMediaAppStatus>(iWatchableThread, iMediaApp.Id, new MediaAppStatus(iMediaApp, true, false, true));
                EnqueueLocked();
            }
            else
            {
                iStatus = new Watchable<IMediaAppStatus>(iWatchableThread, iMediaApp.Id, new MediaAppStatus(iMediaApp, false, false, false));
            }
        }

        /// <summary>
        /// Reads lines of the form "enabled True" and ignores lines that do not split into exactly
        /// two words. A failed TryParse sets iEnabled to false, and so does a file without an
        /// enabled line. With no file at all, the app's default is used and saved.
        /// </summary>
        private void ReadSettings()
        {
            if (File.Exists(iSettings))
            {
                using (StreamReader reader = new StreamReader(new FileStream(iSettings, FileMode.Open, FileAccess.Read)))
                {
                    for (;;)
                    {
                        String line = reader.ReadLine();
                        if (line == null) break;
                        String[] s = line.Split(' ');
                        if (s.Length == 2)
                        {
                            if (s[0] == "enabled")
                            {
                                Boolean.TryParse(s[1], out iEnabled);
                            }
                        }
                    }
                }
            }
            else
            {
                iEnabled = iMediaApp.Enabled;
                WriteSettings();
            }
        }

        /// <summary>
        /// Overwrites the file with a single line. Write errors are swallowed, and the value is
        /// then kept only in memory.
        /// </summary>
        private void WriteSettings()
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(new FileStream(iSettings, FileMode.Create, FileAccess.Write)))
                {
                    writer.WriteLine("enabled " + iEnabled);
                    writer.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The recursive walks call this at each container, so Close stops them at the next level.
        /// </summary>
        private Boolean CheckClose()
        {
            lock (iLock)
            {
                return iClose;
            }
        }

        /// <summary>
        /// Caches an image in aDataRoot under the hash of its URL. It keeps an existing file,
        /// otherwise copies one from aCacheRoot, and otherwise downloads it.
        /// </summary>
        private void CacheArtwork(String aDataRoot, String aArtwork, String aCacheRoot)
        {
	        String h = aArtwork.Hash();
            String f = Path.Combine(aDataRoot, h);
            if (!File.Exists(f))
            {
                if (aCacheRoot != null)
                {
                    String d = Path.Combine(aCacheRoot, h);
                    if (File.Exists(d))
                    {
                        File.Copy(d, f);
                        return;
                    }
                }
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(aArtwork, f);
                    }
                }
                catch
                {
                    // After a failed download an empty file is written under the hash name, so the
                    // File.Exists check skips this URL next time.
                    try
                    {
                        using (FileStream stream = new FileStream(f, FileMode.Create))
                        {
                            stream.Close();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Uses the serialised container in Active, named by the hash of the link id, when one
        /// exists. Otherwise it transforms the link, saves the result and caches the container's
        /// artwork and every item value tagged a.artwork.
        /// </summary>
        private IMediaAppContainer LoadContainer(IMediaAppLink aLink)
        {
	        String h = aLink.Id.Hash();
            String f = Path.Combine(iActiveRoot, h);
	        if (File.Exists(f))
	        {
                byte[] b = File.ReadAllBytes(f);
                String s = System.Text.Encoding.UTF8.GetString(b);
                return MediaAppContainer.Deserialise(s);
	        }
	        else
	        {
		        IMediaAppContainer c = iMediaApp.Transform(aLink);
                File.WriteAllBytes(f, System.Text.Encoding.UTF8.GetBytes(c.Serialise()));

                if (c.Artwork != null)
                    CacheArtwork(iActiveRoot, c.Artwork, null);

                IMediaAppDatum d;
                foreach (IMediaAppObject o in c.Children)
                {
                    d = o as IMediaAppDatum;
                    if (d != null)
                    {
                        foreach (IMediaAppMetadatum m in d.Metadata)
                        {
                            if (m.Tag == "a.artwork")
                            {
                                CacheArtwork(iActiveRoot, m.Value, null);
                            }
                        }
                    }
                }
		        return c;
	        }
        }

        private String GetArtwork()
        {
            // The server path for the app's own artwork, or null when the app has none.
            return iMediaApp.Artwork != null ? "/mediaapp/" + iMediaApp.Id + "/" + iMediaApp.Artwork.Hash() : null;
        }

        private String GetArtwork(IMediaAppContainer aContainer)
        {
            return aContainer != null && aContainer.Artwork != null ? "/mediaapp/" + iMediaApp.Id + "/" + aContainer.Artwork.Hash() : null;
        }

        /// <summary>
        /// Tries the container, then the parent's own artwork, then the app's. A container without
        /// artwork under a parent that has some shows the parent's image.
        /// </summary>
        private String GetArtwork(IMediaAppContainer aContainer, IMediaAppContainer aParent)
        {
            String artwork = GetArtwork(aContainer);
            if (artwork == null)
            {
                artwork = GetArtwork(aParent);
                if (artwork == null)
                {
                    artwork = GetArtwork();
                }
            }
            return artwork;
        }
        
        /// <summary>
        /// Builds the browse tree for aLink and, depth first, for every nested link. It publishes a
        /// "Downloading" node, loads the container and adds "Awaiting download" placeholders for
        /// child links. Before each recursion it swaps its own node for a progress node, and at the
        /// end it publishes the populated node. Once Close is seen, each nested call returns
        /// immediately.
        /// </summary>
        private void Initialise(IMediaAppLink aLink, IMediaAppContainer aParent)
        {
            if (CheckClose())
                return;
            String id = iMediaApp.Id + aLink.Id;
            String artwork = GetArtwork();
            String parentId = null;
            if (aParent != null)
                parentId = iMediaApp.Id + aParent.Id;
            BrowsableNode d = new BrowsableNode(id, parentId, "Downloading", null, null, artwork);
            using (IAtomic t = iBrowsableNodeManager.CreateTransaction())
            {
                // Removing before adding replaces whatever already sits under this id, such as the
                // constructor's placeholder or the parent's "Awaiting download" node.
                iBrowsableNodeManager.Remove(t, id);
                iBrowsableNodeManager.Add(t, d);
                iBrowsableNodeManager.Update(t, kHomeNodeId);
            }
            IMediaAppContainer c = LoadContainer(aLink);
            // The artwork is re-resolved now that the container is loaded; the Downloading node
            // above used only the app's artwork.
            artwork = GetArtwork(c, aParent);
            List<IMediaAppLink> links = new List<IMediaAppLink>();
            List<IBrowsableNode> placeholders = new List<IBrowsableNode>();
            List<IBrowsableNodeObject> children = new List<IBrowsableNodeObject>();

            IMediaAppDatum datum;
            IMediaAppLink link;
            foreach (IMediaAppObject m in c.Children)
            {
                datum = m as IMediaAppDatum;
                if (datum != null)
                {
                    children.Add(new HandlerBrowsableNodeDatum(iMediaApp, datum, iTagManager, artwork));
                }
                else
                {
                    link = m as IMediaAppLink;
                    if (link != null)
                    {
                        links.Add(link);
                        placeholders.Add(new BrowsableNode(iMediaApp.Id + link.Id, id, "Awaiting download", null, null, artwork));
                        // Child links appear in the parent's list only by id, so they are listed
                        // while their own nodes are still placeholders.
                        children.Add(new BrowsableNodeContainer(iMediaApp.Id + link.Id));
                    }
                }
            }
            using (IAtomic t = iBrowsableNodeManager.CreateTransaction()) 
            {
                iBrowsableNodeManager.Add(t, placeholders);
                iBrowsableNodeManager.Update(t, id);
            }
            Int32 total = links.Count();
            Int32 count = 0;
            HandlerBrowsableNodeDownloading g;
            foreach (IMediaAppLink i in links)
            {
                // Pre-increment makes the first link read 1/total.
                g = new HandlerBrowsableNodeDownloading(iMediaApp, c, aParent, artwork, children, ++count, total);
                using (IAtomic t = iBrowsableNodeManager.CreateTransaction())
                {
                    iBrowsableNodeManager.Remove(t, id);
                    iBrowsableNodeManager.Add(t, g);
                    iBrowsableNodeManager.Update(t, id);
                }
                // This container becomes the parent, so nested nodes' ParentId points back here.
                Initialise(i, c);
            }
            HandlerBrowsableNodePopulated p = new HandlerBrowsableNodePopulated(iMediaApp, c, aParent, artwork, children);
            using (IAtomic t = iBrowsableNodeManager.CreateTransaction())
            {
                iBrowsableNodeManager.Remove(t, id);
                iBrowsableNodeManager.Add(t, p);
                iBrowsableNodeManager.Update(t, id);
            }
        }

        /// <summary>
        /// Entered with iLock held. The lock is released for the whole initial load and re-taken
        /// before the flags change, so Process still ends holding it.
        /// </summary>
        private void InitialiseLocked()
        {
            Monitor.Exit(iLock);
            if (iMediaApp.Artwork != null)
            {
                CacheArtwork(iActiveRoot, iMediaApp.Artwork, null);
            }
            Initialise(iMediaApp.Root, null);
            Monitor.Enter(iLock);
            // Set even when Close cut the load short, so every later pass goes to DownloadLocked.
            iInitialised = true;
            if (!iDeleted && !iClose)
            {
                ScheduleNextDownloadLocked();
            }
        }

        /// <summary>
        /// Treats the Active folder's last write time as the last refresh. If it was written at
        /// 10:00 with a one-hour span, a check at 10:20 arms the timer for 40 minutes; an elapsed
        /// span queues at once. A period of -1 ms makes the timer fire only once.
        /// </summary>
        private void ScheduleNextDownloadLocked()
        {
            if (iMediaApp.IsRefreshable)
            {
                DirectoryInfo info = new DirectoryInfo(iActiveRoot);
                DateTime timeLast = info.LastWriteTime;
                TimeSpan timeFromNow = timeLast + iMediaApp.RefreshTimeSpan - DateTime.Now;
                if (timeFromNow.Ticks > 0)
                {
                    iDownloadTimer.Change(timeFromNow, new TimeSpan(0, 0, 0, 0, -1));
                }
                else
                {
                    EnqueueLocked();
                }
            }
        }

        /// <summary>
        /// Timer callbacks run on thread-pool threads, so the lock is taken before queueing.
        /// </summary>
        private void DownloadTimerExpired(Object aState)
        {
            lock (iLock)
            {
                if (!iClose)
                {
                    EnqueueLocked();
                }
            }
        }

        /// <summary>
        /// The refresh counterpart of Initialise. It always transforms from the source into
        /// Downloading, reusing images already in Active, and returns every node, parent before
        /// children, without touching the live tree. Null means Close was seen, and the partial
        /// result is discarded.
        /// </summary>
        private IEnumerable<IBrowsableNode> Download(IMediaAppLink aLink, IMediaAppContainer aParent)
        {
            if (CheckClose())
                return null;
            List<IBrowsableNode> l = new List<IBrowsableNode>();
            String h = aLink.Id.Hash();
            String f = Path.Combine(iDownloadingRoot, h);
            IMediaAppContainer c = iMediaAppDownload.Transform(aLink);
            File.WriteAllBytes(f, System.Text.Encoding.UTF8.GetBytes(c.Serialise()));

            if (c.Artwork != null)
                CacheArtwork(iDownloadingRoot, c.Artwork, iActiveRoot);

            String artwork = GetArtwork(c, aParent);
            List<IMediaAppLink> links = new List<IMediaAppLink>();
            List<IBrowsableNodeObject> children = new List<IBrowsableNodeObject>();

            IMediaAppDatum datum;
            IMediaAppLink link;
            foreach (IMediaAppObject i in c.Children)
            {
                datum = i as IMediaAppDatum;
                if (datum != null)
                {
                    foreach (IMediaAppMetadatum m in datum.Metadata)
                    {
                        if (m.Tag == "a.artwork")
                        {
                            CacheArtwork(iDownloadingRoot, m.Value, iActiveRoot);
                        }
                    }
                    children.Add(new HandlerBrowsableNodeDatum(iMediaAppDownload, datum, iTagManager, artwork));
                }
                else
                {
                    link = i as IMediaAppLink;
                    if (link != null)
                    {
                        links.Add(link);
                        children.Add(new BrowsableNodeContainer(iMediaAppDownload.Id + link.Id));
                    }
                }
            }
            l.Add(new HandlerBrowsableNodePopulated(iMediaAppDownload, c, aParent, artwork, children));
            foreach (IMediaAppLink i in links)
            {
                IEnumerable<IBrowsableNode> nodes = Download(i, c);
                if (nodes == null)
                    return null;
                l.AddRange(nodes);
            }
	        return l;
        }

        private void DownloadLocked()
        {
            // A pending update is always downloaded; otherwise the current app is downloaded only
            // if it is refreshable.
            iMediaAppDownload = iMediaApp;
            if (iMediaAppUpdate != null)
            {
                iMediaAppDownload = iMediaAppUpdate;
            }
            else if (!iMediaAppDownload.IsRefreshable)
            {
                return;
            }
            // The lock is released for the download, so Update, Delete, Close and Find can run
            // meanwhile.
            Monitor.Exit(iLock);
            if (Directory.Exists(iDownloadingRoot))
                Directory.Delete(iDownloadingRoot, true);
            Directory.CreateDirectory(iDownloadingRoot);
            if (iMediaAppDownload.Artwork != null)
            {
                CacheArtwork(iDownloadingRoot, iMediaAppDownload.Artwork, iActiveRoot);
            }
            IEnumerable<IBrowsableNode> l = Download(iMediaAppDownload.Root, null);
            Monitor.Enter(iLock);
            // On abort the Downloading folder stays; the next pass deletes it before starting
            // again. An app deleted during the download has lost its folder and nodes, so nothing
            // is swapped in.
            if (l == null || iDeleted)
                return;
            iMediaApp = iMediaAppDownload;
            // The update is cleared only if it is the version just installed, so one that arrived
            // during the download stays pending.
            if (iMediaAppUpdate != null && iMediaAppUpdate == iMediaApp)
            {
                iMediaAppUpdate = null;
            }
            // Active is renamed to Deleting and Downloading to Active. Deleting is removed only
            // after the node swap.
            Directory.Move(iActiveRoot, iDeletingRoot);
            Directory.Move(iDownloadingRoot, iActiveRoot);
            using (IAtomic t = iBrowsableNodeManager.CreateTransaction())
            {
                // The old tree is removed and the new nodes are added in one transaction. iHome
                // takes the new app's root id.
                iBrowsableNodeManager.RemoveTree(t, iHome.Id);
                iHome = new BrowsableNodeContainer(iMediaApp.Id + iMediaApp.Root.Id);
                iBrowsableNodeManager.Add(t, l);
            }
            Directory.Delete(iDeletingRoot, true);
            // Re-arms the timer from the new Active folder's write time.
            ScheduleNextDownloadLocked();
        }

        /// <summary>
        /// Returns false if a pass is already queued. Status changes go through the watchable
        /// thread, and Process runs on the processing thread.
        /// </summary>
        private Boolean EnqueueLocked()
        {
            if (!iQueued)
            {
                iQueued = true;
                iWatchableThread.Schedule(() => { iStatus.Update(new MediaAppStatus(iMediaApp, true, false, iEnabled)); });
                iProcessingThread.Schedule(Process);
                return true;
            }
            return false;
        }

        /// <summary>
        /// iQueued is cleared first, so a request arriving during the pass queues another one. The
        /// first pass initialises, later passes download, and deleted or closed handlers do
        /// nothing.
        /// </summary>
        private void Process()
        {
            lock (iLock)
            {
                iQueued = false;
                if (!iDeleted && !iClose)
                {
                    iWatchableThread.Schedule(() => { iStatus.Update(new MediaAppStatus(iMediaApp, false, true, iEnabled)); });
                    iRefreshing = true;
                    if (iInitialised)
                    {
                        DownloadLocked();
                    }
                    else
                    {
                        InitialiseLocked();
                    }
                    iRefreshing = false;
                    iWatchableThread.Schedule(() => { iStatus.Update(new MediaAppStatus(iMediaApp, iQueued, false, iEnabled)); });
                }
            }
        }

        public Boolean Enabled
        {
            get
            {
                return iEnabled;
            }
        }

        public IWatchable<IMediaAppStatus> Status
        {
            get
            {
                return iStatus;
            }
        }

        public IBrowsableNodeContainer Home
        {
            get
            {
                return iHome;
            }
        }
        
        /// <summary>
        /// Returns false if the value is unchanged. Enabling saves the setting and queues a pass,
        /// while disabling only saves the setting and updates the status.
        /// </summary>
        public Boolean SetEnabled(Boolean aValue)
        {
            lock (iLock)
            {
                if (iEnabled == aValue)
                    return false;

                iEnabled = aValue;
                WriteSettings();

                if (iEnabled)
                {
                    iStatus.Update(new MediaAppStatus(iMediaApp, iQueued, iRefreshing, true));
                    EnqueueLocked();
                }
                else
                {
                    iStatus.Update(new MediaAppStatus(iMediaApp, iQueued, iRefreshing, false));
                }
                return true;
            }
        }

        /// <summary>
        /// Queues a pass whatever the enabled state. If a pass is already queued, only the status
        /// changes.
        /// </summary>
        public void Refresh()
        {
            lock (iLock)
            {
                iStatus.Update(new MediaAppStatus(iMediaApp, true, iRefreshing, iEnabled));
                EnqueueLocked();
            }
        }

        /// <summary>
        /// Apps are compared by Hash, and a differing one is kept for the next pass. The refresh
        /// timer is stopped and Process is scheduled directly, without the queued status that
        /// EnqueueLocked posts.
        /// </summary>
        public void Update(IMediaApp aMediaApp)
        {
            lock (iLock)
            {
                if (iMediaApp.Hash != aMediaApp.Hash)
                {
                    iMediaAppUpdate = aMediaApp;
                    if (!iQueued)
                    {
                        iQueued = true;
                        iDownloadTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        iProcessingThread.Schedule(Process);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the app's nodes and its whole data folder. iDeleted makes a running download
        /// discard its result and makes later passes do nothing.
        /// </summary>
        public void Delete()
        {
            lock (iLock)
            {
                iDeleted = true;
                using (IAtomic t = iBrowsableNodeManager.CreateTransaction())
                {
                    iBrowsableNodeManager.RemoveTree(t, iHome.Id);
                    iBrowsableNodeManager.Update(t, kHomeNodeId);
                }
                Directory.Delete(iDataRoot, true);
            }
        }

        /// <summary>
        /// Only sets the flag. Running walks stop at their next CheckClose.
        /// </summary>
        public void Close()
        {
            lock (iLock)
            {
                iClose = true;
            }
        }

        /// <summary>
        /// Serves the file in Active named by the first path segment, rejecting paths that resolve
        /// outside Active. When that finds nothing, the app's own cached artwork is served instead.
        /// </summary>
        public IHttpResource Find(IEnumerable<String> aPath, String aQuery)
        {
            if (aPath.Any())
            {
                lock (iLock)
                {
                    String s = Path.Combine(iActiveRoot, aPath.First());
                    IHttpResource r = IsInsideRoot(iActiveRoot, s) ? iImageResourceLocator.Find(s, aQuery) : null;
                    if (r == null && iMediaApp.Artwork != null)
                    {
                        String fileName = iMediaApp.Artwork.Hash();
                        s = Path.Combine(iActiveRoot, fileName);
                        r = iImageResourceLocator.Find(s, aQuery);
                    }
                    return r;
                }
            }
            return null;
        }

        private static Boolean IsInsideRoot(String aRoot, String aPath)
        {
            // The trailing separator stops a sibling such as "ActiveX" from passing as inside
            // "Active". GetFullPath resolves ".." segments before the comparison.
            String root = Path.GetFullPath(aRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String full = Path.GetFullPath(aPath);
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sets the close flag, then blocks until the timer is disposed and any running callback
        /// has finished. It then calls WaitComplete on the processing thread.
        /// </summary>
        public void Dispose()
        {
            Console.WriteLine("Disposing Media App {0}", iMediaApp.Id);
            Close();
            using (ManualResetEvent stopped = new ManualResetEvent(false))
            {
                iDownloadTimer.Dispose(stopped);
                stopped.WaitOne();
            }
            iProcessingThread.WaitComplete();
        }
    }
}
