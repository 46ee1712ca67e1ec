/*
 * Finds, loads and tracks apps. At construction each folder under DataRoot/Apps must hold exactly
 * one assembly marked with the IsApp attribute. Mono.Cecil reads that assembly without loading it
 * to find its single IsAppFactoryV1 type, which is then loaded, created and handed to
 * LoadFromFactory. Each factory gets an AppHandler keyed by an id built from its type name, plus
 * an entry in the watchable app list, which is changed only on the framework's queue. InstallZip
 * unpacks an archive into a scratch folder and reports the factory class it finds there, but loads
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using ICSharpCode.SharpZipLib.Zip;
using Mono.Cecil;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    public class AppManagerException : Exception
    {
        internal AppManagerException(string aMessage)
            : base(aMessage)
        {
        }

        internal AppManagerException(string aMessage, Exception aInnerException)
            : base(aMessage, aInnerException)
        {
        }
    }

    /// <summary>
    /// Read-only snapshot of one app's state. Version, name, icon and description are read from the
    /// factory on each call.
    /// </summary>
    internal class AppInfo : IAppInfo
    {
        private readonly IAppFactory iFactory;
        private readonly string iAppRoot;
        private readonly string iDataRoot;
        private readonly bool iIsSystemApp;
        private readonly bool iIsRunning;
        private readonly bool iIsStoppedPendingUpdate;
        private readonly bool iIsStoppedPendingDelete;

        public AppInfo(IAppFactory aFactory, string aAppRoot, string aDataRoot, bool aIsSystemApp, bool aIsRunning, bool aIsStoppedPendingUpdate, bool aIsStoppedPendingDelete)
        {
            iFactory = aFactory;
            iAppRoot = aAppRoot;
            iDataRoot = aDataRoot;
            iIsSystemApp = aIsSystemApp;
            iIsRunning = aIsRunning;
            iIsStoppedPendingUpdate = aIsStoppedPendingUpdate;
            iIsStoppedPendingDelete = aIsStoppedPendingDelete;
        }

        public IAppVersion Version { get { return iFactory.Version; } }

        public string Name { get { return iFactory.Name; } }

        public string Icon { get { return iFactory.Icon; } }

        public string Description { get { return iFactory.Description; } }

        public string AppRoot { get { return iAppRoot; } }

        public string StoreRoot { get { return iDataRoot; } }

        public bool IsSystemApp { get { return iIsSystemApp; } }

        public bool IsRunning { get { return iIsRunning; } }

        public bool IsStoppedPendingUpdate { get { return iIsStoppedPendingUpdate; } }

        public bool IsStoppedPendingDelete { get { return iIsStoppedPendingDelete; } }
    }

    /// <summary>
    /// Bridges one app to the framework: it gives the app the framework's queue, users, media
    /// services and host services, and registers the app's xapp under the app's id.
    /// </summary>
    public class AppHandler : IAppHandler, IDisposable
    {
        private readonly Framework iFramework;
        private readonly IXappManager iXappManager;
        private readonly string iId;
        private readonly string iAppRoot;
        private readonly string iStoreRoot;
        private readonly IApp iApp;

        public AppHandler(Framework aFramework, IXappManager aXappManager, string aId, string aAppRoot, string aStoreRoot, IAppFactory aAppFactory)
        {
            iFramework = aFramework;
            iXappManager = aXappManager;
            iId = aId;
            iAppRoot = aAppRoot;
            iStoreRoot = aStoreRoot;
            // The fields are assigned before Create runs, so the app can already read Id and the
            // roots from the handler it is given.
            iApp = aAppFactory.Create(this);
        }

        public string Id { get { return iId; } }

        public IWatchableThread WatchableThread { get { return iFramework; } }

        public IWatchableOrdered<IWatchable<IUser>> Users { get { return iFramework.Users; } }

        public string RegisterXapp(IXappRaw aXapp)
        {
            iXappManager.AddXapp(iId, aXapp);
            return string.Format("http://localhost:{0}/os/res/{1}/index.html", iFramework.HttpPort, iId);
        }

        public string RegisterXapp(IXappForms aXapp, string aStyleSheet, params IXappFormsModule[] aModules)
        {
            iXappManager.AddXapp(iId, aXapp, aStyleSheet, aModules);
            return string.Format("http://localhost:{0}/os/res/{1}/index.html", iFramework.HttpPort, iId);
        }

        public string AppRoot { get { return iAppRoot; } }

        public string DataRoot { get { return iStoreRoot; } }

        public bool SupportsMediaNetwork { get { return iFramework.SupportsMediaNetwork; } }

        public IWatchable<IEnumerable<ISubnet>> MediaNetworkSubnets { get { return iFramework.MediaNetworkSubnets; } }

        public bool SupportsMediaServer { get { return iFramework.SupportsMediaServer; } }

        public IWatchable<string> MediaServerName { get { return iFramework.MediaServerName; } }

        public void SetMediaServerName(string aValue)
        {
            iFramework.SetMediaServerName(aValue);
        }

        public IEnumerable<IPort> MediaServerPorts { get { return iFramework.MediaServerPorts; } }

        public string GetMediaServerUri(IEnumerable<string> aPath)
        {
            return iFramework.GetMediaServerUri(aPath);
        }

        public void StartMediaServer(IBrowsable aBrowsable, Func<IHttpRequest, System.Threading.Tasks.Task> aHandler)
        {
            iFramework.StartMediaServer(aBrowsable, aHandler, this);
        }

        public void StopMediaServer()
        {
            iFramework.StopMediaServer();
        }

        public void AddMediaEndpoint(string aId, string aUri)
        {
            iFramework.AddMediaEndpoint(aId, aUri);
        }

        public void RemoveMediaEndpoint(string aId)
        {
            iFramework.RemoveMediaEndpoint(aId);
        }

        public IHostServices HostServices { get { return iFramework.HostServices; } }

        public void Dispose()
        {
            // The xapp registration is removed before the app is disposed.
            iXappManager.RemoveXapp(iId);
            iApp.Dispose();
        }
    }

    public class HostServices : IHostServices
    {
        private readonly Dictionary<string, object> iServices;

        public HostServices(Dictionary<string, object> aServices)
        {
            // The dictionary is copied, so later changes to the caller's dictionary are not seen
            // here.
            iServices = new Dictionary<string, object>(aServices);
        }

        public bool Contains(string aName)
        {
            return iServices.ContainsKey(aName);
        }

        public object this[string aName]
        {
            // A name that is not present throws KeyNotFoundException; Contains can be called first
            // to check.
            get { return iServices[aName]; }
        }
    }

    /// <summary>
    /// Watchable list of app infos in the order they were added, with a lookup by id.
    /// </summary>
    internal class AppCollection : WatchableOrdered<IWatchable<IAppInfo>>
    {
        private readonly List<Watchable<IAppInfo>> iApps;
        private readonly Dictionary<string, Watchable<IAppInfo>> iAppsById;

        public AppCollection(IWatchableThread aThread)
            : base(aThread)
        {
            iApps = new List<Watchable<IAppInfo>>();
            iAppsById = new Dictionary<string, Watchable<IAppInfo>>();
        }

        private void Add(string aId, IAppInfo aAppInfo)
        {
            Watchable<IAppInfo> app = new Watchable<IAppInfo>(iWatchableThread, aId, aAppInfo);
            // Passing the current count as the index appends the app at the end. A second Add with
            // the same id throws in iAppsById.Add.
            base.Add(app, iApps.ElementCount());
            iApps.Add(app);
            iAppsById.Add(aId, app);
        }

        public void Add(string aId, IAppFactory aAppFactory, string aAppRoot, string aStoreRoot)
        {
            // A new entry is a non-system app that is running and has no update or delete pending.
            Add(aId, new AppInfo(aAppFactory, aAppRoot, aStoreRoot, false, true, false, false));
        }

        public override void Dispose()
        {
            base.Clear();
            base.Dispose();
        }
    }

    public class AppManager : IAppManager, IDisposable
    {
        private readonly Framework iFramework;
        private readonly IXappManager iXappManager;
        private readonly object iLock;
        private readonly string iAppRoot;
        private readonly string iDataRoot;
        private readonly Dictionary<string, AppHandler> iHandlers;
        private AppCollection iAppCollection;

        public AppManager(Framework aFramework, IXappManager aXappManager)
        {
            iFramework = aFramework;
            iXappManager = aXappManager;

            // Installed apps go under Apps and each app's own storage under Data, both inside the
            // framework's data root.
            iAppRoot = Path.Combine(iFramework.DataRoot, "Apps");

            if (!Directory.Exists(iAppRoot)) {
                Directory.CreateDirectory(iAppRoot);
            }

            iDataRoot = Path.Combine(iFramework.DataRoot, "Data");

            if (!Directory.Exists(iDataRoot)) {
                Directory.CreateDirectory(iDataRoot);
            }

            iLock = new object();
            iHandlers = new Dictionary<string, AppHandler>();
            iAppCollection = new AppCollection(iFramework);

            DirectoryInfo apps = new DirectoryInfo(iAppRoot);

            // GetAppAssembly throws if a folder holds no app or more than one, and that exception
            // leaves the constructor.
            foreach (DirectoryInfo app in apps.GetDirectories()) {
                AssemblyDefinition assembly = GetAppAssembly(app);
                LoadFromAssembly(assembly, iAppRoot);
            }
        }

        private IAppHandler LoadFromFactory(IAppFactory aAppFactory, string aAppRoot)
        {
            // For example, a factory of type Foo.Bar.MyAppFactory gets the id
            // foo.bar.myappfactory, which also names its app and data folders.
            string id = aAppFactory.GetType().FullName.ToLower();
            string appRoot = Path.Combine(aAppRoot, id);
            string dataRoot = Path.Combine(iDataRoot, id);

            if (!Directory.Exists(dataRoot)) {
                Directory.CreateDirectory(dataRoot);
            }

            AppHandler handler = new AppHandler(iFramework, iXappManager, id, appRoot, dataRoot, aAppFactory);

            // Loading a second factory with the same id throws here.
            iHandlers.Add(id, handler);

            // The list is bound to the framework's queue, so it is changed there and not on the
            // calling thread.
            iFramework.Schedule(() => {
                iAppCollection.Add(id, aAppFactory, appRoot, dataRoot);
            });

            return handler;
        }

        private IAppHandler LoadFromAssembly(AssemblyDefinition aAssemblyDefinition, string aAppRoot)
        {
            string factoryClass = GetAppFactoryClass(aAssemblyDefinition);
            // Cecil only read the metadata; the assembly is loaded from the main module's file to
            // create the factory.
            Assembly assembly = Assembly.LoadFrom(aAssemblyDefinition.MainModule.FullyQualifiedName);
            Type factoryType = assembly.GetType(factoryClass);
            // as gives null for a type that is not an IAppFactory.
            IAppFactory factory = Activator.CreateInstance(factoryType) as IAppFactory;
            return LoadFromFactory(factory, aAppRoot);
        }

        private static void Unzip(string aZipFile, string aOutputDirectory)
        {
            // A zip file that does not exist extracts nothing and raises no error.
            if (File.Exists(aZipFile)) {
                using (ZipInputStream zip = new ZipInputStream(File.OpenRead(aZipFile))) {
                    while (true) {
                        ZipEntry entry = zip.GetNextEntry();

                        if (entry == null) {
                            break;
                        }

                        if (entry.IsFile) {
                            if (entry.Name != string.Empty) {
                                string path = GetEntryPath(aOutputDirectory, entry.Name);

                                // A zip need not hold an entry for each folder, so the file's own
                                // folder is created here.
                                Directory.CreateDirectory(Path.GetDirectoryName(path));

                                using (FileStream file = File.Create(path)) {
                                    int count = 2048;
                                    byte[] buffer = new byte[2048];

                                    while (true) {
                                        // Each entry's data is copied in chunks of up to 2048
                                        // bytes until Read returns 0 at the end of that entry.
                                        count = zip.Read(buffer, 0, buffer.Length);

                                        if (count > 0) {
                                            file.Write(buffer, 0, count);
                                        }
                                        else {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else if (entry.IsDirectory) {
                            string path = GetEntryPath(aOutputDirectory, entry.Name);
                            Directory.CreateDirectory(path);
                        }
                    }
                }
            }
        }

        private static string GetEntryPath(string aOutputDirectory, string aEntryName)
        {
            // The root gets a trailing separator so the prefix test below can't match a sibling
            // folder: with root /d/T/, a path /d/TX/a fails the test.
            string root = Path.GetFullPath(aOutputDirectory);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                root += Path.DirectorySeparatorChar;
            }

            // GetFullPath resolves parts such as "..", so the entry ../x under /d/T/ becomes /d/x,
            // fails the prefix test and throws.
            string path = Path.GetFullPath(Path.Combine(root, aEntryName));

            if (!path.StartsWith(root, StringComparison.Ordinal)) {
                throw new AppManagerException("Zip entry lies outside the install folder");
            }

            return path;
        }

        /// <summary>
        /// Returns the assembly only when it carries the IsApp attribute. Any file that cannot be
        /// read as an assembly falls into the catch and yields null.
        /// </summary>
        private AssemblyDefinition GetAssemblyDefinition(string aPath)
        {
            try {
                AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(aPath);

                if (assembly.HasCustomAttributes) {
                    foreach (CustomAttribute attribute in assembly.CustomAttributes) {
                        if (attribute.AttributeType.FullName == "CyreTro.Os.App.IsApp") {
                            return assembly;
                        }
                    }
                }

                // Only an app's definition is kept; any other closes its file here.
                assembly.Dispose();
            }
            catch {
            }

            return null;
        }

        private AssemblyDefinition GetAppAssembly(DirectoryInfo aInfo)
        {
            AssemblyDefinition result = null;

            // Only files directly in the folder are checked, not those in subfolders.
            foreach (FileInfo file in aInfo.GetFiles()) {
                AssemblyDefinition assembly = GetAssemblyDefinition(file.FullName);

                if (assembly != null) {
                    if (result != null) {
                        throw new AppManagerException("Installation media contains more than one app");
                    }

                    result = assembly;
                }
            }

            if (result == null) {
                throw new AppManagerException("Installation media does not contain an app");
            }

            return result;
        }

        /// <summary>
        /// Searches the main module's types for exactly one that carries IsAppFactoryV1 and returns
        /// its full name. A type carrying that attribute twice also counts as more than one
        /// factory.
        /// </summary>
        private string GetAppFactoryClass(AssemblyDefinition aAssembly)
        {
            TypeDefinition factory = null;

            foreach (TypeDefinition type in aAssembly.MainModule.Types) {
                if (type.HasCustomAttributes) {
                    foreach (CustomAttribute attribute in type.CustomAttributes) {
                        if (attribute.AttributeType.FullName == "CyreTro.Os.App.IsAppFactoryV1") {
                            if (factory != null) {
                                throw new AppManagerException("App contains more than one factory");
                            }

                            factory = type;
                        }
                    }
                }
            }

            if (factory == null) {
                throw new AppManagerException("App does not contain a factory");
            }

            return factory.FullName;
        }

        public string InstallFactory(IAppFactory aAppFactory)
        {
            // The id is derived from the factory's type name, as in LoadFromFactory.
            IAppHandler handler = LoadFromFactory(aAppFactory, iFramework.AppRoot);
            return handler.Id;
        }

        public string InstallZip(string aZip)
        {
            // The lock keeps two installs from sharing the TemporaryInstall folder at the same
            // time.
            lock (iLock) {
                string installRoot = Path.Combine(iFramework.DataRoot, "TemporaryInstall");

                if (Directory.Exists(installRoot)) {
                    // Anything left in the folder by an earlier install is removed first, so only
                    // this zip's files are examined.
                    Directory.Delete(installRoot, true);
                }

                Directory.CreateDirectory(installRoot);

                try {
                    Unzip(aZip, installRoot);
                }
                catch (Exception e) {
                    // Errors from reading the zip, including an entry rejected by GetEntryPath,
                    // are wrapped as an AppManagerException.
                    throw new AppManagerException("Unzip error", e);
                }

                DirectoryInfo info = new DirectoryInfo(installRoot);
                // The using disposes the definition once the factory class name has been read.
                using (AssemblyDefinition assembly = GetAppAssembly(info)) {
                    return GetAppFactoryClass(assembly);
                }
            }
        }

        public IWatchableOrdered<IWatchable<IAppInfo>> Apps
        {
            get { return iAppCollection; }
        }

        public void Dispose()
        {
            // Handlers are disposed first, which removes each xapp and disposes each app.
            foreach (AppHandler handler in iHandlers.Values) {
                handler.Dispose();
            }

            // Execute blocks until the list has been cleared on the framework's queue, or runs
            // inline if already on that queue.
            iFramework.Execute(() => {
                iAppCollection.Dispose();
            });
        }
    }
}
