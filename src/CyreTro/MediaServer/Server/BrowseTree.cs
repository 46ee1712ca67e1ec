/*
 * Presents a media database as a browsable tree of containers and items, stores the tree's
 * definition on disk, precaches its top-level queries on a background thread, and presents
 * playlists as a second browsable root. Three classes each wrap the same IBrowseTree.BrowseTree in
 * their own Mirror and subscribe to Changed only once that mirror has raised Initialised. Browse
 * ids take the form "db/<serialised node>" for containers and add "#<hash>" for single data items;
 * playlist ids take the form "playlist/<id>". Refresh and mirror changes raise an update id that
 * is stamped on every object returned afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CyreTro.Os.App;
using CyreTro.MediaServer;
using Action = System.Action;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Answers Metadata and Children requests for the database tree. An incoming id is the
    /// serialised browse node itself, and kId plus "/" is put in front of every id handed back. An
    /// id holding a '#' names one datum inside a node's query results.
    /// </summary>
    public class BrowseTreeManager : IBrowseTreeManager, IBrowsable, IRefreshable, IDisposable
    {
        /// <summary>
        /// Root id, and the prefix of every container id built in this class.
        /// </summary>
        private const string kId = "db";

        private readonly string iDataRoot;
        private readonly IWatchableThread iWatchableThread;
        private readonly IBrowseTree iBrowseTree;
        private readonly IQueryHandler iQueryHandler;
        private readonly ITagManager iTagManager;
        private readonly IContainerArtworkPathProvider iContainerArtworkPathProvider;
        private readonly IBrowseNodeCacher iBrowseNodeCacher;
        private readonly IMirror<IBrowseChild> iMirror;

        /// <summary>
        /// Guards iUpdateId and the home container and its children, which mirror changes rebuild
        /// while Metadata and Children read them.
        /// </summary>
        private object iLock;
        private uint iUpdateId;

        /// <summary>
        /// Path of a text file that holds an "enabled &lt;bool&gt;" line.
        /// </summary>
        private readonly string iSettings;
        private Watchable<bool> iEnabled;

        private IBrowsableContainer iHome;
        /// <summary>
        /// Each regeneration assigns a new list rather than clearing this one, so a list already
        /// returned by Children("") is not altered afterwards.
        /// </summary>
        private List<IBrowsableContainer> iHomeChildren;
        /// <summary>
        /// Stays empty, so the nodes built from it are top-level nodes.
        /// </summary>
        private List<string> iHomeLocation;

        public BrowseTreeManager
        (
            string aDataRoot,
            IWatchableThread aWatchableThread,
            IBrowseTree aBrowseTree,
            IQueryHandler aQueryHandler,
            ITagManager aTagManager,
            IContainerArtworkPathProvider aContainerArtworkPathProvider,
            IBrowseNodeCacher aBrowseNodeCacher
        )
        {
            // The same folder is used by BrowseTreePersistor for its own file.
            iDataRoot = Path.Combine(aDataRoot, "BrowseTree");

            if( !Directory.Exists(iDataRoot) )
            {
                Directory.CreateDirectory(iDataRoot);
            }

            iWatchableThread = aWatchableThread;
            iBrowseTree = aBrowseTree;
            iQueryHandler = aQueryHandler;
            iTagManager = aTagManager;
            iContainerArtworkPathProvider = aContainerArtworkPathProvider;
            iBrowseNodeCacher = aBrowseNodeCacher;

            // Initialised is subscribed before Open is called, so the handler is in place however
            // soon the mirror initialises.
            iMirror = new Mirror<IBrowseChild>(iBrowseTree.BrowseTree);
            iMirror.Initialised += MirrorInitialised;

            iLock = new object();
            iUpdateId = 0;

            iSettings = Path.Combine(iDataRoot, "settings");
            // ReadSettings creates iEnabled, so BrowseTreeEnabled returns null until it has run.
            ReadSettings();

            iMirror.Open();
        }

        public IWatchable<bool> BrowseTreeEnabled { get { return iEnabled; } }

        /// <summary>
        /// Reads the file line by line and splits each line on single spaces. Only a line with
        /// exactly two parts, "enabled" and a value bool.TryParse accepts, counts, and a later
        /// valid line overrides an earlier one. For example, "enabled False" gives false, while
        /// "enabled  False" (two spaces) splits into three parts and is ignored.
        /// </summary>
        private void ReadSettings()
        {
            if( !File.Exists(iSettings) )
            {
                iEnabled = new Watchable<bool>(iWatchableThread, kId, true);
                // A missing file gets the default value written to it through the watchable
                // thread, so later reads find an explicit value.
                iWatchableThread.Execute(WriteSettings);
                return;
            }

            bool? enabled = null;

            using( StreamReader reader = new StreamReader(new FileStream(iSettings, FileMode.Open, FileAccess.Read)) )
            {
                while( true )
                {
                    string line = reader.ReadLine();

                    if( line == null )
                    {
                        break;
                    }

                    string[] split = line.Split(' ');

                    if( split.Length == 2 )
                    {
                        if( split[0] == "enabled" )
                        {
                            bool e;

                            // TryParse ignores case, so "true" and "TRUE" are both accepted. An
                            // unparsable value leaves any earlier value in place.
                            if( bool.TryParse(split[1], out e) )
                            {
                                enabled = e;
                            }
                        }
                    }
                }
            }

            var write = false;

            // An empty file, or one without a valid line, falls back to true and is rewritten with
            // that value.
            if( !enabled.HasValue )
            {
                Log.Write("browsetree", "BrowseTree/settings has missing/invalid value for 'enabled'. Assuming 'True'.");
                iEnabled = new Watchable<bool>(iWatchableThread, kId, true);
                write = true;
            }
            else
            {
                iEnabled = new Watchable<bool>(iWatchableThread, kId, (bool)enabled);
            }

            if( write )
            {
                iWatchableThread.Execute(WriteSettings);
            }
        }

        /// <summary>
        /// FileMode.Create truncates the file, and bool.ToString writes "True" or "False", which
        /// ReadSettings parses back. Only the WriteLine call is inside the try, so an exception
        /// from opening the file or from flushing it on dispose reaches the caller.
        /// </summary>
        private void WriteSettings()
        {
            using( StreamWriter writer = new StreamWriter(new FileStream(iSettings, FileMode.Create, FileAccess.Write)) )
            {
                try
                {
                    writer.WriteLine("enabled " + iEnabled.Value);
                }
                catch (Exception e)
                {
                    Log.Write("browsetree", "Failed to write settings file: {0}", e);
                }
            }
        }

        /// <summary>
        /// Subscribes to Changed and then builds the contents at once, so the home list reflects
        /// the first snapshot and not only later changes. Until this runs, iHome and iHomeChildren
        /// are null, and Metadata("") and Children("") return null.
        /// </summary>
        private void MirrorInitialised(object aObj, EventArgs aArgs)
        {
            iMirror.Changed += MirrorChanged;
            MirrorChanged(aObj, aArgs);
        }

        /// <summary>
        /// The caller must hold iLock and must raise iUpdateId first, because the containers built
        /// here are stamped with its current value. Each top-level child becomes "db/&lt;serialised
        /// node&gt;" with parent "0", titled by child.Name, with a fixed icon path. iHome itself is
        /// "db" and has no parent.
        /// </summary>
        private void RegenerateContentsLocked()
        {
            iHome = new BrowsableContainer(kId, null, 0, null, null, null, null);
            iHomeChildren = new List<IBrowsableContainer>();
            iHomeLocation = new List<string>();

            foreach( IBrowseChild child in iMirror.Value )
            {
                IBrowseNode node = child.CreateBrowseNode(iHomeLocation);
                var id = kId + "/" + node.Serialise();
                var container = new BrowsableContainer(id, "0", iUpdateId, child.Name, null, null, "/icon/icon");
                iHomeChildren.Add(container);
            }
        }

        /// <summary>
        /// ContentsChanged is raised after the lock is released, so subscribers run without holding
        /// iLock.
        /// </summary>
        private void MirrorChanged(object aObj, EventArgs aArgs)
        {
            lock( iLock )
            {
                ++iUpdateId;
                RegenerateContentsLocked();
            }

            EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);
        }

        /// <summary>
        /// Holding iLock makes concurrent calls update and write one after the other, so the file
        /// ends up holding the value from the call that took the lock last.
        /// </summary>
        public void SetBrowseTreeEnabled(bool aValue)
        {
            lock( iLock )
            {
                iEnabled.Update(aValue);
                WriteSettings();
            }
        }

        /// <summary>
        /// Handles three id forms. An empty id gives iHome. "node#hash" re-runs the node's query to
        /// find the matching datum. A plain node id gives a container that describes the node; a
        /// top-level node is looked up among iHomeChildren.
        /// </summary>
        public IBrowsableObject Metadata(string aId)
        {
            lock( iLock )
            {
                if( string.IsNullOrEmpty(aId) )
                {
                    return iHome;
                }
                else if( aId.Contains('#') )
                {
                    // An id with more than one '#' splits into more than two parts and gives null.
                    // For example, "x#ab" gives the node "x" and the hash "ab".
                    string[] split = aId.Split('#');

                    if( split.Length == 2 )
                    {
                        string id = split[0];
                        string hash = split[1];

                        IBrowseNode node = iTagManager.DeserialiseBrowseNode(split[0]);

                        if( node != null )
                        {
                            IRequest request = node.CreateRequest();
                            // Scans the node's full query results in order, so the cost grows with
                            // the number of results.
                            IEnumerable<IDatum> items = iQueryHandler.Query(request);

                            foreach( IDatum datum in items )
                            {
                                IMetadatum met = datum.First(iTagManager.Global.Hash);

                                if( met != null && met.Value == hash )
                                {
                                    string parent = kId + "/" + id;
                                    // Rebuilds the same id form that Children gives to data items,
                                    // so a round trip returns the same id.
                                    string dId = parent + "#" + hash;

                                    var container = new BrowsableDatum(dId, parent, iUpdateId);

                                    foreach( IMetadatum m in datum.Metadata )
                                    {
                                        container.Add(m);
                                    }

                                    return container;
                                }
                            }
                        }
                    }

                    return null;
                }
                else
                {
                    IBrowseNode node = iTagManager.DeserialiseBrowseNode(aId);

                    if( node != null )
                    {
                        // A node with no parent is top-level. Those nodes are answered from
                        // iHomeChildren, so they keep the home-level parent "0".
                        IBrowseNode parent = node.Up();

                        if( parent != null )
                        {
                            ITag listTag = parent.ListTag();
                            // The last location element is the value chosen at this level, such as
                            // an album value.
                            var name = node.Location.Last();
                            var pId = kId + "/" + parent.Serialise();
                            var nId = kId + "/" + aId;

                            // Compares the ITag references. Albums need a separate query to obtain
                            // their title, artist and artwork.
                            if( listTag == iTagManager.Audio.Album )
                            {
                                // Queries rows whose Album equals the name, listed by Album, and
                                // uses only the first row.
                                Request req = new Request(TagRealm.Server);

                                req.AddWhere(iTagManager.Audio.Album, name);
                                req.SetList(iTagManager.Audio.Album);

                                IEnumerable<IDatum> items = iQueryHandler.Query(req);

                                if( items.Any() )
                                {
                                    IDatum datum = items.First();

                                    string album = name;
                                    string path = null;

                                    if( datum.Contains(iTagManager.Audio.AlbumArtworkFilename) )
                                    {
                                        // The album value, not its title, is appended unchanged to
                                        // form the artwork path, e.g. "/artwork/<album>".
                                        path = "/artwork/"+album;
                                    }

                                    // Title and artist are read without a null check, so album
                                    // rows are expected to carry both tags.
                                    string title = datum.First(iTagManager.Audio.AlbumTitle).Value;
                                    string artist = datum.First(iTagManager.Audio.AlbumArtist).Value;

                                    return new BrowsableContainer(nId, pId, iUpdateId,
                                        title, artist, null, path);
                                }

                                return null;
                            }
                            else
                            {
                                string path = iContainerArtworkPathProvider.CreatePath(listTag, name);

                                return new BrowsableContainer(nId, pId, iUpdateId,
                                    name, null, null, path);
                            }
                        }
                        else
                        {
                            string rootId = kId + "/" + aId;

                            foreach( IBrowsableContainer container in iHomeChildren )
                            {
                                if( container.Id == rootId )
                                {
                                    return container;
                                }
                            }
                        }
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// An empty id gives the home children, and a '#' id gives null because data items have no
        /// children. For a node id, if the request has a list tag, each result row is one value at
        /// the next level and becomes a child container; otherwise each row is a leaf datum. Rows
        /// that lack the tag needed for their id are skipped.
        /// </summary>
        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            lock( iLock )
            {
                if( string.IsNullOrEmpty(aId) )
                {
                    return iHomeChildren;
                }
                else if( aId.Contains('#') )
                {
                    return null;
                }
                else
                {
                    IBrowseNode node = iTagManager.DeserialiseBrowseNode(aId);

                    if( node != null )
                    {
                        IRequest request = node.CreateRequest();
                        IEnumerable<IDatum> items = iQueryHandler.Query(request);
                        List<IBrowsableObject> containers = new List<IBrowsableObject>();

                        if( request.ListTag != null )
                        {
                            if( request.ListTag == iTagManager.Audio.Album )
                            {
                                foreach( IDatum datum in items )
                                {
                                    IMetadatum met = datum.First(iTagManager.Audio.Album);

                                    if( met != null )
                                    {
                                        string album = met.Value;
                                        IBrowseNode child = node.Down(album);

                                        // Every listed child node is queued with
                                        // iBrowseNodeCacher, so listing n values queues n nodes.
                                        iBrowseNodeCacher.Queue(child);

                                        string pId = kId + "/" + aId;
                                        string nId = kId + "/" + child.Serialise();

                                        string path = null;

                                        if( datum.Contains(iTagManager.Audio.AlbumArtworkFilename) )
                                        {
                                            path = "/artwork/"+album;
                                        }

                                        // Same album title, artist and artwork rules as in
                                        // Metadata.
                                        string title = datum.First(iTagManager.Audio.AlbumTitle).Value;
                                        string artist = datum.First(iTagManager.Audio.AlbumArtist).Value;

                                        var container = new BrowsableContainer(nId, pId, iUpdateId,
                                            title, artist, null, path);

                                        containers.Add(container);
                                    }
                                }
                            }
                            else
                            {
                                foreach( IDatum datum in items )
                                {
                                    IMetadatum met = datum.First(request.ListTag);

                                    if( met != null )
                                    {
                                        string val = met.Value;
                                        IBrowseNode child = node.Down(val);

                                        iBrowseNodeCacher.Queue(child);

                                        string pId = kId + "/" + aId;
                                        string nId = kId + "/" + child.Serialise();

                                        string path = iContainerArtworkPathProvider.CreatePath(request.ListTag, val);

                                        var container = new BrowsableContainer(nId, pId, iUpdateId,
                                            val, null, null, path);

                                        containers.Add(container);
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach( IDatum datum in items )
                            {
                                IMetadatum met = datum.First(iTagManager.Global.Hash);

                                if( met != null )
                                {
                                    string hash = met.Value;

                                    string pId = kId + "/" + aId;
                                    // Metadata parses this form back: for example, Children("abc")
                                    // gives "db/abc#1f", and Metadata("abc#1f") rebuilds that same
                                    // id.
                                    string nId = pId + "#" + hash;

                                    var container = new BrowsableDatum(nId, pId, iUpdateId);

                                    foreach( IMetadatum m in datum.Metadata )
                                    {
                                        container.Add(m);
                                    }

                                    containers.Add(container);
                                }
                            }
                        }

                        // A query with no rows gives an empty list, which differs from the null
                        // returned for an id that does not deserialise.
                        return containers;
                    }

                    return null;
                }
            }
        }

        public event EventHandler<EventArgs> ContentsChanged;

        /// <summary>
        /// Same steps as a mirror change, so every object returned after a refresh carries the new
        /// update id.
        /// </summary>
        public void Refresh()
        {
            lock( iLock )
            {
                ++iUpdateId;
                RegenerateContentsLocked();
            }

            EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);
        }

        public void Dispose()
        {
            iMirror.Dispose();
        }
    }

    /// <summary>
    /// Keeps the tree's definition in a file. On construction it loads an existing file into the
    /// tree; after the mirror initialises, it rewrites the file on each change. Uninitialised is
    /// true when no file existed to load.
    /// </summary>
    public class BrowseTreePersistor : IDisposable
    {
        private readonly string iDataRoot;
        private readonly IBrowseTree iTree;
        private readonly string iPath;
        private readonly bool iUninitialised;
        private readonly IMirror<IBrowseChild> iMirror;

        public BrowseTreePersistor
        (
            string aDataRoot,
            IBrowseTree aTree
        )
        {
            iDataRoot = Path.Combine(aDataRoot, "BrowseTree");

            if( !Directory.Exists(iDataRoot) )
            {
                Directory.CreateDirectory(iDataRoot);
            }

            iTree = aTree;
            // The full path is <aDataRoot>/BrowseTree/BrowseTree, next to the manager's settings
            // file.
            iPath = Path.Combine(iDataRoot, "BrowseTree");

            iUninitialised = false;

            if( File.Exists(iPath) )
            {
                // Loading happens before the mirror is created, and Changed is subscribed only on
                // Initialised, so changes raised before then do not rewrite the file.
                LoadBrowseTree();
            }
            else
            {
                iUninitialised = true;
            }

            iMirror = new Mirror<IBrowseChild>(iTree.BrowseTree);
            iMirror.Initialised += MirrorInitialised;
            iMirror.Open();
        }

        public bool Uninitialised { get { return iUninitialised; } }

        /// <summary>
        /// Unlike the manager, this does not write at once, so the file is written only on later
        /// changes.
        /// </summary>
        private void MirrorInitialised(object aObj, EventArgs aArgs)
        {
            iMirror.Changed += MirrorChanged;
        }

        /// <summary>
        /// Overwrites the whole file with two lines per child, the name and then the serialised
        /// map. A name must not contain a line break, or the pairs would shift.
        /// </summary>
        private void MirrorChanged(object aObj, EventArgs aArgs)
        {
            using( StreamWriter writer = new StreamWriter(iPath) )
            {
                foreach( IBrowseChild child in iMirror.Value )
                {
                    writer.WriteLine(child.Name);
                    writer.WriteLine(child.Map.Serialise());
                }
            }
        }

        /// <summary>
        /// Reads line pairs in order. A trailing name without a map line is dropped, so a five-line
        /// file adds two children.
        /// </summary>
        private void LoadBrowseTree()
        {
            using( StreamReader reader = new StreamReader(iPath) )
            {
                while (true)
                {
                    string name = reader.ReadLine();
                    if (name == null)
                        break;

                    string map = reader.ReadLine();
                    if (map == null)
                        break;

                    iTree.AddBrowseChild(name, map);
                }
            }
        }

        public void Dispose()
        {
            iMirror.Dispose();
        }
    }

    /// <summary>
    /// A worker thread waits on an auto-reset event and, for each signal, precaches the request of
    /// every top-level child, then raises Completed on that thread. The event starts signalled, so
    /// the first pass runs as soon as Start is called. Signals that arrive during a pass collapse
    /// into one further pass.
    /// </summary>
    public class BrowseTreePrecacher : IRefreshable, IDisposable
    {
        /// <summary>
        /// Thrown by CheckTerminate to unwind out of a pass at any depth; Run catches it and the
        /// thread ends.
        /// </summary>
        private class TerminateException : Exception
        {
            public TerminateException()
            {
            }
        }

        private readonly IBrowseTree iBrowseTree;
        private readonly IPrecacheHandler iPrecacheHandler;
        private readonly IMirror<IBrowseChild> iMirror;

        private readonly System.Threading.AutoResetEvent iEvent;
        /// <summary>
        /// Also serves as the lock object for iTerminate and for starting the thread.
        /// </summary>
        private readonly System.Threading.Thread iThread;
        private bool iTerminate;

        public BrowseTreePrecacher
        (
            IBrowseTree aBrowseTree,
            IPrecacheHandler aPrecacheHandler
        )
        {
            iBrowseTree = aBrowseTree;
            iPrecacheHandler = aPrecacheHandler;

            iMirror = new Mirror<IBrowseChild>(iBrowseTree.BrowseTree);
            iMirror.Initialised += MirrorInitialised;

            iEvent = new System.Threading.AutoResetEvent(true);
            iThread = new System.Threading.Thread(Run);

            iMirror.Open();
        }

        private void MirrorInitialised(object aObj, EventArgs aArgs)
        {
            iMirror.Changed += MirrorChanged;
        }

        private void MirrorChanged(object aObj, EventArgs aArgs)
        {
            Refresh();
        }

        /// <summary>
        /// The check under the lock keeps the thread from starting once Dispose has set iTerminate.
        /// Thread.Start throws ThreadStateException on a second call, so this is to be called once.
        /// </summary>
        public void Start()
        {
            lock( iThread )
            {
                if( !iTerminate )
                {
                    iThread.Start();
                }
            }
        }

        private void Run()
        {
            try
            {
                while( true )
                {
                    iEvent.WaitOne();
                    CheckTerminate();
                    Precache();

                    if( Completed != null )
                    {
                        Completed(this, EventArgs.Empty);
                    }
                }
            }
            catch( TerminateException )
            {
            }
        }

        /// <summary>
        /// Covers only top-level nodes, built from an empty location. The check before each child
        /// means termination waits for at most one child's precache.
        /// </summary>
        private void Precache()
        {
            List<string> location = new List<string>();

            foreach( IBrowseChild child in iMirror.Value )
            {
                CheckTerminate();
                IBrowseNode node = child.CreateBrowseNode(location);
                var request = node.CreateRequest();
                iPrecacheHandler.Precache(request);
            }
        }

        private void CheckTerminate()
        {
            lock( iThread )
            {
                if( iTerminate )
                {
                    throw new TerminateException();
                }
            }
        }

        public event EventHandler<EventArgs> Completed;

        public void Refresh()
        {
            iEvent.Set();
        }

        /// <summary>
        /// Sets the flag under the lock. If the thread is running, setting the event wakes it from
        /// WaitOne so it sees the flag, and Join waits for it to end. The event is disposed only
        /// after that, so the worker never waits on a disposed handle. If Start was never called,
        /// IsAlive is false and no join happens.
        /// </summary>
        public void Dispose()
        {
            var stop = false;

            lock( iThread )
            {
                iTerminate = true;

                if( iThread.IsAlive )
                {
                    stop = true;
                }
            }

            if( stop )
            {
                iEvent.Set();
                iThread.Join();
            }

            iMirror.Dispose();
            iEvent.Dispose();
        }
    }

    /// <summary>
    /// Presents playlists under the root "playlist". The root lists only playlists whose type is
    /// "scanned". A playlist's children are its entries, each resolved to a library item by hashing
    /// its file path where possible. ContentsChanged has empty accessors, and Refresh only raises
    /// the update id.
    /// </summary>
    public class BrowsablePlaylists : IBrowsable, IRefreshable, IDisposable
    {
        private const string kId = "playlist";

        private readonly IDatabase iDatabase;
        private readonly ITagManager iTagManager;

        private object iLock;
        private uint iUpdateId;
        private Watchable<bool> iEnabled;

        public BrowsablePlaylists(IWatchableThread aWatchableThread, IDatabase aDatabase, ITagManager aTagManager)
        {
            iDatabase = aDatabase;
            iTagManager = aTagManager;

            iLock = new object();
            iUpdateId = 0;

            // Starts as true and is never updated in this class.
            iEnabled = new Watchable<bool>(aWatchableThread, kId, true);
        }

        public IWatchable<bool> Enabled { get { return iEnabled; } }

        /// <summary>
        /// Maps entry tags by name and drops names it does not recognise. A uri is kept only when
        /// it is not a file uri, and a hash only when it is, with aHash as the value. For an http
        /// entry with artist and title, the result is Artist, Title and Uri. The iterator is lazy
        /// and runs only when the consumer enumerates it.
        /// </summary>
        private IEnumerable<IMetadatum> ConvertPlaylistMetadataToAudioMetadata(IEnumerable<IMetadatum> aMetadata, Uri aUri, string aHash)
        {
            foreach( IMetadatum metadatum in aMetadata )
            {
                switch( metadatum.Tag.Name )
                {
                case "artist":
                    yield return new Metadatum(iTagManager.Audio.Artist, metadatum.Value);
                    break;
                case "title":
                    yield return new Metadatum(iTagManager.Audio.Title, metadatum.Value);
                    break;
                case "duration":
                    yield return new Metadatum(iTagManager.Audio.Duration, metadatum.Value);
                    break;
                case "uri":
                    if( !aUri.IsFile )
                    {
                        yield return new Metadatum(iTagManager.Audio.Uri, metadatum.Value);
                    }
                    break;
                case "hash":
                    if( aUri.IsFile )
                    {
                        yield return new Metadatum(iTagManager.Global.Hash, aHash);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// The read is locked because Refresh increments iUpdateId from other threads.
        /// </summary>
        private uint GetUpdateId()
        {
            uint id;

            lock( iLock )
            {
                id = iUpdateId;
            }

            return id;
        }

        #region IBrowsable

        /// <summary>
        /// aId is the bare playlist value; the returned id puts "playlist/" in front of it, and its
        /// title comes from the first matching row.
        /// </summary>
        public IBrowsableObject Metadata(string aId)
        {
            if( string.IsNullOrEmpty(aId) )
            {
                // The root container is listed under the UPnP root "0".
                return new BrowsableContainer(kId, "0", GetUpdateId(), "Playlists", null, null, "/icon/icon");
            }
            else
            {
                ISet set = iDatabase.Where(null, iTagManager.Playlist.Playlist, aId);
                IEnumerable<IDatum> items = iDatabase.Enumerate(set);

                if( items.Any() )
                {
                    IMetadatum pm = items.First().First(iTagManager.Playlist.PlaylistTitle);
                    return new BrowsableContainer("playlist/"+aId, kId, GetUpdateId(), pm.Value, null, null, null);
                }
            }

            return null;
        }

        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            List<IBrowsableObject> containers = new List<IBrowsableObject>();

            if( string.IsNullOrEmpty(aId) )
            {
                // A row without PlaylistType would fail on .Value, so every playlist row is
                // expected to carry one.
                IEnumerable<IDatum> data = iDatabase.Evaluate(null, iTagManager.Playlist.Playlist);

                foreach( IDatum datum in data )
                {
                    IMetadatum pType = datum.First(iTagManager.Playlist.PlaylistType);

                    if( pType.Value == "scanned" )
                    {
                        IMetadatum p = datum.First(iTagManager.Playlist.Playlist);
                        IMetadatum pt = datum.First(iTagManager.Playlist.PlaylistTitle);

                        containers.Add(new BrowsableContainer("playlist/"+p.Value, kId, GetUpdateId(), pt.Value, null, null, null));
                    }
                }

                return containers;
            }
            else
            {
                // Parent id shared by every entry of this playlist.
                string pId = "playlist/"+aId;

                // Get playlist row matching requested ID and enumerate over all matching content URIs.
                ISet plSet = iDatabase.Where(null, iTagManager.Playlist.Playlist, aId);

                foreach( IDatum datum in iDatabase.Enumerate(plSet) )
                {
                    IMetadatum hm = datum.First(iTagManager.Global.Hash);
                    IMetadatum um = datum.First(iTagManager.Playlist.Uri);

                    if( um != null )
                    {
                        // The Uri constructor throws for a relative or malformed string, so stored
                        // entry uris must be absolute.
                        var uri = new Uri(um.Value);

                        if( uri.IsFile )
                        {
                            // The unescaped local path is hashed, and a library item whose
                            // Global.Hash equals that hash supplies its full metadata instead of
                            // the entry's own.
                            string path = Uri.UnescapeDataString(uri.LocalPath);

                            ISet hset = iDatabase.Where(null, iTagManager.Global.Hash, path.Hash());
                            IEnumerable<IDatum> contents = iDatabase.Enumerate(hset);

                            if (contents != null && contents.Any())
                            {
                                IDatum content = contents.First();
                                // The item id uses the entry's own hash, not the library item's
                                // hash, and the update id is 0 here rather than GetUpdateId.
                                // Entries are expected to carry Global.Hash, since hm is used
                                // without a null check.
                                containers.Add(new BrowsableDatum(pId + "#" + hm.Value, pId, 0, content.Metadata));
                                continue;
                            }
                        }

                        // Reached when the uri is not a file uri or no library item matched its
                        // path hash.
                        IEnumerable<IMetadatum> metadata = ConvertPlaylistMetadataToAudioMetadata(datum.Metadata, uri, hm.Value);
                        containers.Add(new BrowsableDatum(pId + "#" + hm.Value, pId, 0, metadata));
                    }
                }

                return containers;
            }
        }

        public event EventHandler<EventArgs> ContentsChanged
        {
            // Handlers passed to add are discarded, so subscribers are never called.
            add {}
            remove {}
        }

        #endregion

        #region IRefreshable

        /// <summary>
        /// Nothing is cached here to rebuild, so raising the update id is the whole refresh.
        /// </summary>
        public void Refresh()
        {
            lock( iLock )
            {
                ++iUpdateId;
            }
        }

        #endregion

        public void Dispose()
        {
            iEnabled.Dispose();
        }
    }
}
