using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CyreTro.Os.App
{
    /// <summary>
    /// An app made by a factory; the host disposes it when it stops.
    /// </summary>
    public interface IApp : IDisposable
    {
    }

    public interface IAppVersion
    {
        uint Major { get; }
        uint Minor { get; }
        uint Build { get; }
    }

    public class AppVersion : IAppVersion
    {
        private readonly uint iMajor;
        private readonly uint iMinor;
        private readonly uint iBuild;

        public AppVersion(uint aMajor, uint aMinor, uint aBuild)
        {
            iMajor = aMajor;
            iMinor = aMinor;
            iBuild = aBuild;
        }

        public uint Major { get { return iMajor; } }

        public uint Minor { get { return iMinor; } }

        public uint Build { get { return iBuild; } }
    }

    /// <summary>
    /// Describes an app and creates it. AppManager finds the factory class of an app assembly by
    /// the IsAppFactoryV1 attribute.
    /// </summary>
    public interface IAppFactory
    {
        IAppVersion Version { get; }
        string Name { get; }
        string Description { get; }
        string Icon { get; }
        IApp Create(IAppHandler aHandler);
    }

    /// <summary>
    /// Marks the factory class of an app. AppManager matches it by the full name
    /// "CyreTro.Os.App.IsAppFactoryV1", so the class has no Attribute suffix.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class IsAppFactoryV1 : Attribute
    {
    }

    /// <summary>
    /// Marks an app assembly. AppManager matches it by the full name "CyreTro.Os.App.IsApp".
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class IsApp : Attribute
    {
    }

    public interface IAppInfo
    {
        IAppVersion Version { get; }
        string Name { get; }
        string Icon { get; }
        string Description { get; }
        string AppRoot { get; }
        string StoreRoot { get; }
        bool IsSystemApp { get; }
        bool IsRunning { get; }
        bool IsStoppedPendingUpdate { get; }
        bool IsStoppedPendingDelete { get; }
    }

    /// <summary>
    /// What the host gives one app: its id and folders, its thread, its web registration and the
    /// host services.
    /// </summary>
    public interface IAppHandler
    {
        string Id { get; }
        IWatchableThread WatchableThread { get; }
        string AppRoot { get; }
        string DataRoot { get; }
        string RegisterXapp(IXappForms aXapp, string aStyleSheet, params IXappFormsModule[] aModules);
        IHostServices HostServices { get; }
    }

    public interface IAppManager
    {
        string InstallFactory(IAppFactory aAppFactory);
        string InstallZip(string aZip);
        IWatchableOrdered<IWatchable<IAppInfo>> Apps { get; }
    }

    /// <summary>
    /// Named services the host offers its apps.
    /// </summary>
    public interface IHostServices
    {
        bool Contains(string aName);
        object this[string aName] { get; }
    }

    public interface IUser
    {
    }

    public interface ISubnet
    {
    }

    public interface IPort
    {
    }

    /// <summary>
    /// Something a media server can browse (host side).
    /// </summary>
    public interface IBrowsable
    {
    }

    /// <summary>
    /// An app's web page that serves its own requests.
    /// </summary>
    public interface IXappRaw
    {
    }

    public interface IHandlerNetwork
    {
    }

    public interface IHandler
    {
        IHandlerNetwork Network { get; }
        IHostServices HostServices { get; }
    }

    public interface IHandlerMediaEndpoint
    {
        string Id { get; }
        string Uri { get; }
    }

    /// <summary>
    /// Name to value lookup, such as a page's query string; null when a name is absent.
    /// </summary>
    public interface IAttributes
    {
        string this[string aName] { get; }
    }

    /// <summary>
    /// An HTTP request as an app sees it.
    /// </summary>
    public interface IHttpRequest
    {
        IEnumerable<string> Path { get; }
        string Version { get; }
        string Method { get; }
        string Scheme { get; }
        string Query { get; }
        IDictionary<string, string[]> RequestHeaders { get; }
        string RequestProtocol { get; }
        Stream RequestBody { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string ResponseProtocol { get; set; }
        IDictionary<string, string[]> ResponseHeaders { get; }
        Stream ResponseBody { get; }
        CancellationToken CancellationToken { get; }
    }
}
