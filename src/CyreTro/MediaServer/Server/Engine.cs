/*
 * Builds and wires the whole media server. The constructor creates the data folder, claims a named
 * system mutex, opens the log and the database, then creates each component in dependency order:
 * tags and language, folder scanning, query and browse handling, then the HTTP, UPnP and TCP
 * servers, the jukebox and the text shell. Folder changes pass from the folder manager through
 * scan and analysis stages into the database, then through a moderator that refreshes query
 * results and the browse-tree precacher. Start must follow construction, and Dispose tears
 * components down in a fixed order, releasing the mutex last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.Http;
using CyreTro.MediaServer.Server.Jukebox;
using CyreTro.MediaServer.Database;
using CyreTro.MediaServer.Database.SQLite;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Implements every manager and handler interface by forwarding each member to the one
    /// component that owns that concern, so the same instance can be passed wherever any of these
    /// interfaces is wanted, as it is to the shell session factory.
    /// </summary>
    public class Engine
        : IBrowseTreeManager
        , IMediaAppManager
        , IHttpManager
        , IHttpFramework
        , IItunesManager
        , IUpnpManager
        , IQueryManager
        , IQueryHandler
        , IBrowseManager
        , IBrowseHandler
        , IBrowseTree
        , IMediaShellFactory
        , ILanguageManager
        , IDisposable
    {
        /// <summary>
        /// Runs the browse-tree setup and is handed to many of the components built in the
        /// constructor.
        /// </summary>
        private readonly IWatchableThread iWatchableThread;

        private readonly string iGitUri;

        private readonly string iManufacturer;
        private readonly string iManufacturerUrl;
        private readonly string iModel;
        private readonly string iModelUrl;
        private readonly string iPresentationUrl;

        /// <summary>
        /// Root folder under which the log, the database and each component given this path keep
        /// their files.
        /// </summary>
        private readonly string iDataRoot;
        private readonly string iAppRoot;
        private readonly string iIconPath;
        private readonly string iDefaultItunesLocation;

        /// <summary>
        /// Named system mutex kept open for the engine's lifetime; while its handle exists, a
        /// second engine with the same manufacturer and model name cannot be constructed.
        /// </summary>
        private readonly System.Threading.Mutex iMutex;
        private readonly ITagManager iTagManager;
        
        private readonly IconHandler iIconHandler;
        private readonly IDatabase iDatabase;

        private readonly ResourceLocatorAudio iResourceLocatorAudio;
        private readonly HttpGetHandlerAudio iHttpHandlerAudio;

        private readonly ResourceLocatorArtwork iResourceLocatorArtwork;
        private readonly HttpGetHandlerAudio iHttpHandlerArtwork;

        private readonly ResourceLocatorContainerArtwork iResourceLocatorContainerArtwork;
        private readonly HttpGetHandlerAudio iHttpHandlerContainerArtwork;

        private readonly QueryHandler iQueryHandler;
        private readonly BrowseHandler iBrowseHandler;
        
        private readonly WatchableBrowseTree iBrowseTree;
        /// <summary>
        /// Not readonly because it is assigned inside the lambda run on the watchable thread, and
        /// C# does not allow a readonly field to be assigned in a lambda.
        /// </summary>
        private BrowseTreePersistor iBrowseTreePersistor;

        private readonly BrowseTreePrecacher iBrowseTreePrecacher;
        private readonly BrowseNodeCacher iBrowseNodeCacher;

        /// <summary>
        /// Receives a signal for each folder change from the analysed handler and is the only
        /// caller of FolderHandlerChangedModerated.
        /// </summary>
        private readonly IModerator iFolderHandlerChangedModerator;

        private readonly FolderScanner iFolderScanner;

        private readonly FolderAnalyser iFolderAnalyser;
        private readonly FolderAnalysedHandler iFolderAnalysedHandler;

        private readonly FolderScannedHandler iFolderScannedHandler;

        private readonly FolderDatabaseHandler iFolderDatabaseHandler;

        private readonly FolderManager iFolderManager;

        private readonly BrowsablePlaylists iBrowsablePlaylists;

        /// <summary>
        /// The splitter merges several browsable sources, each switched on or off by its own
        /// enabled watchable; the cache wraps the splitter and is what the UPnP server is given.
        /// </summary>
        private readonly BrowsableCache iBrowsableCache;
        private readonly BrowsableSplitter iBrowsableSplitter;
        private readonly BrowseTreeManager iBrowseTreeManager;

        
        private readonly MediaAppManager iMediaAppManager;
        private readonly HttpGetHandlerAudio iHttpHandlerMediaApp;

        private readonly ItunesManager iItunesManager;
        private readonly HttpGetHandlerAudio iHttpHandlerItunes;

        private readonly HttpGetHandlerAudio iHttpHandlerIcon;
        
        private readonly UpnpManager iUpnpManager;
        private readonly HttpManager iHttpManager;

        private readonly UpnpMediaServer iUpnpMediaServer;

        private readonly TcpServerQuery iQueryManager;
        private readonly TcpServerBrowse iBrowseManager;

        private readonly PlaylistManager iPlaylistManager;

        private readonly DatumTransformers iVariousArtistsTransformer;
        private readonly Watcher<string> iVariousArtistsTextWatcher;

        private readonly LanguageManager iLanguageManager;
        private readonly Watcher<System.Globalization.CultureInfo> iLanguageWatcher;
        private readonly Watcher<bool> iIgnoreArticlesWatcher;

        private readonly JukeboxManager iJukeboxManager;

        private readonly TelnetServer iTelnetServer;

        private readonly ImageAnalyser iImageAnalyser;
        private readonly ImageResourceLocator iImageResourceLocator;

        /// <summary>
        /// Count and timeout in milliseconds passed to the folder-change moderator.
        /// </summary>
        private const uint kFolderHandlerChangedModeratorCount = 20;
        private const uint kFolderHandlerChangedModeratorTimeoutMs = 3000;

        /// <summary>
        /// Uses the bundled icon path and, as the default library location, an XML library file
        /// inside a subfolder of the user's Music folder.
        /// </summary>
        public Engine(IWatchableThread aWatchableThread, Action<Action> aGdiLock, string aGitUri, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, string aPresentationUrl, string aDataRoot, string aAppRoot)
            : this(aWatchableThread, aGdiLock, aGitUri, aManufacturer, aManufacturerUrl, aModel, aModelUrl, aPresentationUrl, aDataRoot, aAppRoot, "cyretro.org.mediaserver/cyretro.png", Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes"), "iTunes Music Library.xml"))
        {
        }

        public Engine(IWatchableThread aWatchableThread, Action<Action> aGdiLock, string aGitUri, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, string aPresentationUrl, string aDataRoot, string aAppRoot, string aIconPath, string aDefaultItunesLocation)
        {
            iWatchableThread = aWatchableThread;

            iGitUri = aGitUri;

            iManufacturer = aManufacturer;
            iManufacturerUrl = aManufacturerUrl;
            iModel = aModel;
            iModelUrl = aModelUrl;
            iPresentationUrl = aPresentationUrl;

            iDataRoot = aDataRoot;
            iAppRoot = aAppRoot;
            iIconPath = aIconPath;
            iDefaultItunesLocation = aDefaultItunesLocation;

            // Created before anything else, because the log, the database and the components given
            // iDataRoot all work under it.
            if (!Directory.Exists(iDataRoot))
            {
                Directory.CreateDirectory(iDataRoot);
            }

            bool createdNew;

            // initiallyOwned is false, so the mutex is only created or opened, not acquired;
            // createdNew comes back false when a handle with this name already exists, as on a
            // second launch with the same manufacturer and model.
            iMutex = new System.Threading.Mutex(false, aManufacturer + aModel, out createdNew);
            if (!createdNew)
            {
                throw new System.ApplicationException("Application is already running");
            }

            // Logging opens only after the single-instance check, so a refused second launch
            // writes nothing to the log.
            Log.Open(iDataRoot, iManufacturer, iModel);
            Log.Write("server", "Started");

            // Both settings apply to the whole process: HTTPS requests accept a server certificate
            // only when there are no SSL policy errors, and POST bodies are sent without first
            // waiting for a 100-Continue reply.
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
            ServicePointManager.Expect100Continue = false;

            // One image analyser, given the GDI lock action, is shared by the image resource
            // locator and the icon handler.
            iImageAnalyser = new ImageAnalyser(aGdiLock);
            iImageResourceLocator = new ImageResourceLocator(iImageAnalyser);

            iLanguageManager = new LanguageManager(iDataRoot, iWatchableThread);

            iIconHandler = new IconHandler(iImageAnalyser, iIconPath);

            iTagManager = new TagManager();
            // Nothing that reads the database is built before this succeeds; if creation,
            // migration or the integrity check throws, the constructor stops here.
            iDatabase = CreateAndCheckDatabase(iDataRoot, iTagManager);

            iMediaAppManager = new MediaAppManager(iDataRoot, iWatchableThread, iGitUri, iTagManager, iImageResourceLocator);

            iVariousArtistsTransformer = new DatumTransformers(iDataRoot, iTagManager, iWatchableThread);

            iItunesManager = new ItunesManager(iAppRoot, iDataRoot, iWatchableThread, iTagManager, iVariousArtistsTransformer, iDefaultItunesLocation, iImageResourceLocator);
        
            iResourceLocatorAudio = new ResourceLocatorAudio(iDatabase, iTagManager);
            // The same HttpGetHandlerAudio class wraps every resource source here: audio, item
            // artwork, container artwork, and the three managers further down.
            iHttpHandlerAudio = new HttpGetHandlerAudio(iResourceLocatorAudio);

            iResourceLocatorArtwork = new ResourceLocatorArtwork(iDatabase, iTagManager, iImageResourceLocator);
            iHttpHandlerArtwork = new HttpGetHandlerAudio(iResourceLocatorArtwork);

            iResourceLocatorContainerArtwork = new ResourceLocatorContainerArtwork(iAppRoot, iTagManager);
            iHttpHandlerContainerArtwork = new HttpGetHandlerAudio(iResourceLocatorContainerArtwork);


            iHttpHandlerItunes = new HttpGetHandlerAudio(iItunesManager);
            iHttpHandlerMediaApp = new HttpGetHandlerAudio(iMediaAppManager);
            iHttpHandlerIcon = new HttpGetHandlerAudio(iIconHandler);

            // The query handler reads the sort culture and ignore-articles watchables directly;
            // the watchers created later refresh it when these or the various-artists text change.
            iQueryHandler = new QueryHandler(iDatabase, iTagManager, iVariousArtistsTransformer, iLanguageManager.WatchableSortCulture, iLanguageManager.WatchableIgnoreArticles);

            
            // The watchable tree holds the top-level browse children, each a name plus a map
            // string.
            iBrowseTree = new WatchableBrowseTree(iWatchableThread, iTagManager);
            iBrowseHandler = new BrowseHandler(iBrowseTree);
            // The browse tree is loaded from disk on the watchable thread, which owns the tree. With
            // no saved tree the defaults are added. Each map string reads "source by grouping then
            // sort keys". For example, "Artist" groups audio by album artist, then orders by album
            // title, codec, disc, track and title.
            iWatchableThread.Execute(() =>
                {
                    iBrowseTreePersistor = new BrowseTreePersistor(iDataRoot, iBrowseTree);

                    if (!iBrowseTreePersistor.Uninitialised)
                    {
                        return;
                    }

                    iBrowseTree.AddBrowseChild("Artist", "audio by album.artist by album sort title then sort codec sort disc sort track sort title");
                    iBrowseTree.AddBrowseChild("Album", "audio by album sort title sort artist then sort codec sort disc sort track sort title");
                    iBrowseTree.AddBrowseChild("Genre", "audio by genre then sort artist sort title sort codec sort album.title sort track");
                    iBrowseTree.AddBrowseChild("Year", "audio by year then sort artist sort title sort codec sort album.title sort track");
                    iBrowseTree.AddBrowseChild("Classical", "audio where genre = Classical by composer then sort album.title sort codec sort disc sort track sort title");
                }
            );

            // Node cacher over the query handler, handed on to the browse tree manager.
            iBrowseNodeCacher = new BrowseNodeCacher(iQueryHandler);

            // Created before the folder manager starts scanning, so the moderated folder callback
            // can refresh it from the first signal.
            iBrowseTreePrecacher = new BrowseTreePrecacher(iBrowseTree, iQueryHandler);

            // The folder pipeline is built back to front because each stage takes the next one:
            // the folder manager feeds the database handler, which uses the scanner and the
            // scanned handler, which uses the analyser and the analysed handler, which writes to
            // the database and calls FolderHandlerChanged.
            iFolderScanner = new FolderScanner(iTagManager);

            iFolderAnalyser = new FolderAnalyser(iTagManager);
            // Built before the analysed handler that signals it, so the field is already set when
            // the first folder change arrives.
            iFolderHandlerChangedModerator = new ModeratorWaitUntilQuietUnless(kFolderHandlerChangedModeratorTimeoutMs, kFolderHandlerChangedModeratorCount, FolderHandlerChangedModerated);
            iFolderAnalysedHandler = new FolderAnalysedHandler(iDatabase, iTagManager, FolderHandlerChanged);

            iFolderScannedHandler = new FolderScannedHandler(iFolderAnalyser, iFolderAnalysedHandler);

            iFolderDatabaseHandler = new FolderDatabaseHandler(iFolderScanner, iFolderScannedHandler);

            // Entry point for the Add, Remove and Scan members below.
            iFolderManager = new FolderManager(iWatchableThread, iDatabase, iFolderDatabaseHandler);

            iBrowsablePlaylists = new BrowsablePlaylists(iWatchableThread, iDatabase, iTagManager);

            iBrowseTreeManager = new BrowseTreeManager(iDataRoot, iWatchableThread, iBrowseTree, iQueryHandler, iTagManager, iResourceLocatorContainerArtwork, iBrowseNodeCacher);

            // The browse tree manager is the splitter's first source; media apps, playlists and
            // the iItunesManager source are then added in that order, each with the watchable that
            // enables it.
            iBrowsableSplitter = new BrowsableSplitter(iWatchableThread, iBrowseTreeManager, iBrowseTreeManager.BrowseTreeEnabled);
            iBrowsableSplitter.Add(iMediaAppManager, iMediaAppManager.MediaAppsEnabled);
            iBrowsableSplitter.Add(iBrowsablePlaylists, iBrowsablePlaylists.Enabled);
            iBrowsableSplitter.Add(iItunesManager, iItunesManager.ItunesEnabled);
            iBrowsableCache = BrowsableCache.Create(iBrowsableSplitter);

            // The UPnP manager is passed to the HTTP, query and browse servers, so it is created
            // before them.
            iUpnpManager = new UpnpManager(iDataRoot, iWatchableThread, aManufacturer, aManufacturerUrl, aModel, aModelUrl);
            iHttpManager = new HttpManager(iDataRoot, iWatchableThread, iUpnpManager);

            // Each path name maps to one handler's HandleRequest; the jukebox path is added later,
            // once the jukebox exists.
            iHttpManager.AddHttpHandler("audio", iHttpHandlerAudio.HandleRequest);
            iHttpManager.AddHttpHandler("artwork", iHttpHandlerArtwork.HandleRequest);
            iHttpManager.AddHttpHandler("container", iHttpHandlerContainerArtwork.HandleRequest);
            iHttpManager.AddHttpHandler("itunes", iHttpHandlerItunes.HandleRequest);
            iHttpManager.AddHttpHandler("mediaapp", iHttpHandlerMediaApp.HandleRequest);
            iHttpManager.AddHttpHandler("icon", iHttpHandlerIcon.HandleRequest);

            // Whenever the various-artists text changes, the query handler, the precached browse
            // tree and the browse tree manager are refreshed, in that order; the sort-culture and
            // ignore-articles watchers below run the same three refreshes.
            iVariousArtistsTextWatcher = iVariousArtistsTransformer.VariousArtistsText.CreateWatcher(null, (newValue, oldValue) =>
            {
                iQueryHandler.Refresh();
                iBrowseTreePrecacher.Refresh();
                iBrowseTreeManager.Refresh();
            });

            iLanguageWatcher = iLanguageManager.WatchableSortCulture.CreateWatcher(null, (newValue, oldValue) =>
                {
                    iQueryHandler.Refresh();
                    iBrowseTreePrecacher.Refresh();
                    iBrowseTreeManager.Refresh();
                }
            );

            iIgnoreArticlesWatcher = iLanguageManager.WatchableIgnoreArticles.CreateWatcher(null, (newValue, oldValue) =>
                {
                    iQueryHandler.Refresh();
                    iBrowseTreePrecacher.Refresh();
                    iBrowseTreeManager.Refresh();
                }
            );

            // The query and browse TCP servers must exist before the UPnP server, which takes
            // their port watchables.
            iQueryManager = new TcpServerQuery(iDataRoot, iWatchableThread, iUpnpManager, iQueryHandler, iTagManager);
            iBrowseManager = new TcpServerBrowse(iDataRoot, iWatchableThread, iUpnpManager, iBrowseHandler, iTagManager);

            iPlaylistManager = new PlaylistManager(iDataRoot, iIconHandler.Uri);

            // Takes the HTTP, query and browse port watchables and browses through the cache
            // rather than the splitter directly.
            iUpnpMediaServer = new UpnpMediaServer(iDataRoot, iWatchableThread, iIconHandler, iIconHandler, iUpnpManager, iHttpManager.HttpPort, iQueryManager.QueryPort, iBrowseManager.BrowsePort, iTagManager, iBrowsableCache, iPlaylistManager, iManufacturer, iManufacturerUrl, iModel, iModelUrl, iPresentationUrl);

            // The jukebox needs the UPnP server's UDN, the adapter address and the HTTP port, so
            // it comes after the UPnP server; its handler is registered before Open so that every
            // path is in place when HTTP opens.
            iJukeboxManager = JukeboxManager.Create(iTagManager, iQueryHandler, iWatchableThread, iUpnpMediaServer.Udn, iUpnpManager.AdapterAddress, iHttpManager.HttpPort);
            iHttpManager.AddHttpHandler("jukebox", iJukeboxManager.HandleHttpRequest);

            iHttpManager.Open();

            // The text shell is served on loopback, one MediaShell per connection.
            iTelnetServer = new TelnetServer(iDataRoot, iWatchableThread, new MediaShellTelnetSessionFactory(this));
        }

        /// <summary>
        /// Creates the SQLite database with its migrations and checks its integrity; any exception
        /// is logged, the database under the data root is poisoned, and the exception is rethrown
        /// so the engine constructor fails.
        /// </summary>
        private static IDatabase CreateAndCheckDatabase(string aDataRoot, ITagManager aTagManager)
        {
            IDatabase db;

            try
            {
                Action<string> log = (message) =>
                    {
                        Log.Write("database", "{0}", message);
                    };

                MigrationFactory migrationFactory = new MigrationFactory(aTagManager, log);

                db = new DatabaseSQLite(aDataRoot, aTagManager, log, migrationFactory);

                DatabaseIntegrityChecker checker = new DatabaseIntegrityChecker(db, aTagManager);
                checker.AssertIntegrity();
            }
            catch (Exception e)
            {
                Log.Write("database", "Unexpected database failure:\n{0}", e);
                Log.Write("database", "Database will be flagged for deletion on startup and we will abort.");

                DatabaseSQLite.PoisonDatabase(aDataRoot);
                // A bare throw rethrows the same exception with its original stack trace.
                throw;
            }

            return db;
        }

        /// <summary>
        /// Accepts a certificate only when SslPolicyErrors is None, so a name mismatch, an
        /// unavailable certificate or a chain error rejects it.
        /// </summary>
        private bool RemoteCertificateValidationCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Must be called after construction; the handler is attached before the precacher starts,
        /// so its first completion is not missed.
        /// </summary>
        public void Start()
        {
            iBrowseTreePrecacher.Completed += BrowseTreePrecacherCompletedFirstTime;
            iBrowseTreePrecacher.Start();
        }

        /// <summary>
        /// Runs once: it swaps itself for BrowseTreePrecacherCompleted and then enables the UPnP
        /// server, so clients see the server only after the browse tree has been precached once.
        /// This first completion does not update the splitter or refresh the browse handler.
        /// </summary>
        private void BrowseTreePrecacherCompletedFirstTime(Object sender, EventArgs e)
        {
            iBrowseTreePrecacher.Completed -= BrowseTreePrecacherCompletedFirstTime;
            iBrowseTreePrecacher.Completed += BrowseTreePrecacherCompleted;

            iUpnpMediaServer.Enabled = true;
        }

        /// <summary>
        /// Every later precache completion re-reads the splitter's sources and refreshes the browse
        /// handler.
        /// </summary>
        private void BrowseTreePrecacherCompleted(Object sender, EventArgs e)
        {
            iBrowsableSplitter.Update();
            iBrowseHandler.Refresh();
        }

        public IWatchable<string> FriendlyName
        {
            get
            {
                return iUpnpMediaServer.FriendlyName;
            }
        }

        public void SetFriendlyName(string aName)
        {
            iUpnpMediaServer.SetFriendlyName(aName);
        }

        public IWatchable<string> VariousArtistsText
        {
            get
            {
                return iVariousArtistsTransformer.VariousArtistsText;
            }
        }

        public void SetVariousArtistsText(string aValue)
        {
            iVariousArtistsTransformer.SetVariousArtistsText(aValue);
        }

        public IWatchableUnordered<IWatchable<IFolderStatus>> Folders
        {
            get
            {
                return iFolderManager.Folders;
            }
        }

        public void Add(string aFolder, bool aRemovable)
        {
            iFolderManager.Add(aFolder, aRemovable);
        }

        public void Remove(string aFolder)
        {
            iFolderManager.Remove(aFolder);
        }

        public void Scan(string aFolder)
        {
            iFolderManager.Scan(aFolder);
        }

        /// <summary>
        /// Called by the analysed handler for each folder change; it only signals the moderator.
        /// </summary>
        private void FolderHandlerChanged()
        {
            iFolderHandlerChangedModerator.Signal();
        }

        /// <summary>
        /// Refreshes query results and re-runs the precache, whose completion then updates the
        /// splitter and browse handler once Start has run. Unlike the settings watchers, it does
        /// not refresh the browse tree manager.
        /// </summary>
        private void FolderHandlerChangedModerated()
        {
            iQueryHandler.Refresh();
            iBrowseTreePrecacher.Refresh();
        }

        public IWatchable<bool> BrowseTreeEnabled
        {
            get
            {
                return iBrowseTreeManager.BrowseTreeEnabled;
            }
        }

        public void SetBrowseTreeEnabled(bool aValue)
        {
            iBrowseTreeManager.SetBrowseTreeEnabled(aValue);
        }

        public IWatchable<bool> MediaAppsEnabled
        {
            get
            {
                return iMediaAppManager.MediaAppsEnabled;
            }
        }

        public IWatchableOrdered<IWatchable<IMediaAppStatus>> MediaApps
        {
            get
            {
                return iMediaAppManager.MediaApps;
            }
        }

        public void SetMediaAppsEnabled(bool aValue)
        {
            iMediaAppManager.SetMediaAppsEnabled(aValue);
        }

        public void SetMediaAppEnabled(string aId, bool aValue)
        {
            iMediaAppManager.SetMediaAppEnabled(aId, aValue);
        }

        public void RefreshMediaApp(string aId)
        {
            iMediaAppManager.RefreshMediaApp(aId);
        }

        public void RefreshMediaAppGit()
        {
            iMediaAppManager.RefreshMediaAppGit();
        }

        public void AddHttpHandler(string aPath, Func<IHttpEnvironment, Task> aHandler)
        {
            iHttpManager.AddHttpHandler(aPath, aHandler);
        }

        public void RemoveHttpHandler(string aPath)
        {
            iHttpManager.RemoveHttpHandler(aPath);
        }

        public IWatchable<string> HttpPort
        {
            get
            {
                return iHttpManager.HttpPort;
            }
        }

        public void SetHttpPort(string aValue)
        {
            iHttpManager.SetHttpPort(aValue);
        }

        public IWatchable<bool> ItunesEnabled
        {
            get
            {
                return iItunesManager.ItunesEnabled;
            }
        }

        public IWatchable<IItunesStatus> ItunesStatus
        {
            get
            {
                return iItunesManager.ItunesStatus;
            }
        }   

        public string ItunesDefaultLocation
        {
            get
            {
                return iItunesManager.ItunesDefaultLocation;
            }
        }

        public void SetItunesEnabled(bool aValue)
        {
            iItunesManager.SetItunesEnabled(aValue);
        }

        public void SetItunesLocation(string aValue)
        {
            iItunesManager.SetItunesLocation(aValue);
        }

        public void RefreshItunes()
        {
            iItunesManager.RefreshItunes();
        }

        public IWatchableOrdered<IWatchable<ISubnetStatus>> UpnpSubnets
        {
            get
            {
                return iUpnpManager.UpnpSubnets;
            }
        }

        public void SetUpnpSubnet(string aId)
        {
            iUpnpManager.SetUpnpSubnet(aId);
        }

        public ITagManager TagManager
        {
            get
            {
                return iTagManager;
            }
        }

        /// <summary>
        /// Returns whatever the query manager reports for the new port string.
        /// </summary>
        public bool SetQueryPort(string aValue)
        {
            return iQueryManager.SetQueryPort(aValue);
        }

        public IWatchable<string> QueryPort
        {
            get
            {
                return iQueryManager.QueryPort;
            }
        }

        public IEnumerable<IDatum> Query(IRequest aRequest)
        {
            return iQueryHandler.Query(aRequest);
        }

        /// <summary>
        /// Parses the request text with the tag manager, then runs it through the same path as the
        /// overload above.
        /// </summary>
        public IEnumerable<IDatum> Query(string aRequest)
        {
            return Query(iTagManager.DeserialiseRequest(aRequest));
        }

        public bool SetBrowsePort(string aValue)
        {
            return iBrowseManager.SetBrowsePort(aValue);
        }

        public IWatchable<string> BrowsePort
        {
            get
            {
                return iBrowseManager.BrowsePort;
            }
        }

        public IBrowseSession CreateBrowseSession()
        {
            return iBrowseHandler.CreateBrowseSession();
        }

        public IWatchableOrdered<IBrowseChild> BrowseTree
        {
            get
            {
                return iBrowseTree.BrowseTree;
            }
        }

        /// <summary>
        /// Edits go straight to the watchable browse tree, and the bool is the tree's own result.
        /// </summary>
        public bool AddBrowseChild(string aName, string aMap)
        {
            return iBrowseTree.AddBrowseChild(aName, aMap);
        }

        public bool MoveBrowseChild(uint aFrom, uint aTo)
        {
            return iBrowseTree.MoveBrowseChild(aFrom, aTo);
        }

        public bool RemoveBrowseChild(uint aIndex)
        {
            return iBrowseTree.RemoveBrowseChild(aIndex);
        }

        public void ClearBrowseTree()
        {
            iBrowseTree.ClearBrowseTree();
        }

        /// <summary>
        /// Each call builds a new shell over the given reader and writer, with this engine as its
        /// manager.
        /// </summary>
        public IMediaShell CreateMediaShell(TextReader aReader, TextWriter aWriter)
        {
            return new MediaShell(iWatchableThread, this, aReader, aWriter);
        }

        public string Udn
        {
            get
            {
                return iUpnpMediaServer.Udn;
            }
        }

        public IUpnpBrowsable UpnpBrowsable { get { return iUpnpMediaServer.UpnpBrowsable; } }

        public IWatchable<System.Globalization.CultureInfo> WatchableSortCulture
        {
            get
            {
                return iLanguageManager.WatchableSortCulture;
            }
        }

        public System.Globalization.CultureInfo CurrentSortCulture
        {
            get
            {
                return iLanguageManager.CurrentSortCulture;
            }
        }

        public IWatchable<bool> WatchableIgnoreArticles
        {
            get
            {
                return iLanguageManager.WatchableIgnoreArticles;
            }
        }

        public bool CurrentIgnoreArticles
        {
            get
            {
                return iLanguageManager.CurrentIgnoreArticles;
            }
        }

        /// <summary>
        /// A change here triggers the sort-culture watcher, which refreshes queries and browse
        /// data.
        /// </summary>
        public void SetSortCulture(System.Globalization.CultureInfo aCultureInfo)
        {
            iLanguageManager.SetSortCulture(aCultureInfo);
        }

        public IEnumerable<System.Globalization.CultureInfo> GetSortCultures()
        {
            return iLanguageManager.GetSortCultures();
        }

        public void SetIgnoreArticles(bool aIgnore)
        {
            iLanguageManager.SetIgnoreArticles(aIgnore);
        }

        /// <summary>
        /// Teardown runs in a fixed order: the telnet server and jukebox first, then the folder
        /// manager and its moderator, then the watchers, the caches and browse components, the
        /// network servers, the query handler, and the database after the components built on it.
        /// The log closes and the mutex is released last, so a new instance cannot pass the
        /// createdNew check until shutdown is done.
        /// </summary>
        public void Dispose()
        {
            Console.WriteLine("Disposing TelnetServer");
            iTelnetServer.Dispose();

            Console.WriteLine("Disposing JukeboxManager");            
            iJukeboxManager.Dispose();

            Console.WriteLine("Disposing FolderManager");
            iFolderManager.Dispose();

            Console.WriteLine("Disposing FolderHandlerChangedModerator");
            iFolderHandlerChangedModerator.Dispose();

            Console.WriteLine("Disposing LanguageWatcher");
            iLanguageWatcher.Dispose();
            iIgnoreArticlesWatcher.Dispose();

            Console.WriteLine("Disposing VariousArtistsTextWatcher");
            iVariousArtistsTextWatcher.Dispose();

            Console.WriteLine("Disposing BrowseNodeCache");
            iBrowseNodeCacher.Dispose();

            Console.WriteLine("Disposing BrowseTreePersistor");
            iBrowseTreePersistor.Dispose();

            Console.WriteLine("Disposing BrowseTreePrecacher");
            iBrowseTreePrecacher.Dispose();

            Console.WriteLine("Disposing BrowsableCache");
            iBrowsableCache.Dispose();

            Console.WriteLine("Disposing BrowsableSplitter");
            iBrowsableSplitter.Dispose();

            Console.WriteLine("Disposing BrowseTreeManager");
            iBrowseTreeManager.Dispose();

            Console.WriteLine("Disposing MediaAppManager");
            iMediaAppManager.Dispose();

            Console.WriteLine("Disposing BrowsablePlaylists");
            iBrowsablePlaylists.Dispose();

            Console.WriteLine("Disposing ItunesManager");
            iItunesManager.Dispose();

            Console.WriteLine("Disposing QueryManager");
            iQueryManager.Dispose();

            Console.WriteLine("Disposing BrowseManager");
            iBrowseManager.Dispose();

            Console.WriteLine("Disposing HttpManager");
            iHttpManager.Dispose();

            Console.WriteLine("Disposing UpnpMediaServer");
            iUpnpMediaServer.Dispose();

            Console.WriteLine("Disposing PlaylistManager");
            iPlaylistManager.Dispose();

            Console.WriteLine("Disposing UpnpManager");
            iUpnpManager.Dispose();

            Console.WriteLine("Disposing QueryHandler");
            iQueryHandler.Dispose();

            Console.WriteLine("Disposing VariousArtistsTransformer");
            iVariousArtistsTransformer.Dispose();

            Console.WriteLine("Disposing BrowseHandler");
            iBrowseHandler.Dispose();

            Console.WriteLine("Disposing Database");
            iDatabase.Dispose();

            Console.WriteLine("Closing Log");
            Log.Close();

            iMutex.Dispose();
        }
    }
}
