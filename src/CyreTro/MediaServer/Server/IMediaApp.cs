/*
 * Contracts for media apps and their runtime handlers. An app exposes a root link and transforms
 * any link into a container whose children may be further links or data carrying tag/value
 * metadata. A handler wraps one app and exposes its enabled state, a watchable status, a browse
 * home container and HTTP lookup. The manager drives the handler through updates, refreshes and
 * the Delete/Close/Dispose shutdown sequence.
 */
using System;
using System.Xml.Xsl;
using System.Collections.Generic;
using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface IMediaApp
    {
        string Id { get; }
        string Name { get; }
        bool Enabled { get; }
        uint Period { get; }
        string Description { get; }
        string Link { get; }
        string Artwork { get; }
        string Hash { get; }
        bool IsRefreshable { get; }
        TimeSpan RefreshTimeSpan { get; }

        IMediaAppLink Root { get; }
        /// <summary>
        /// IMediaAppLink is itself an IMediaAppObject, so a container's Children can contain links
        /// that may be passed back here, starting from Root.
        /// </summary>
        IMediaAppContainer Transform(IMediaAppLink aLink);
    }

    public interface IMediaAppStatus
    {
        string Name { get; }
        uint Period { get; }
        string Description { get; }
        string Link { get; }
        string Artwork { get; }
        bool IsRefreshable { get; }
        bool IsQueued { get; }
        bool IsRefreshing { get; }
        bool IsEnabled { get; }
    }

    public interface IMediaAppHandler : IHttpResourceLocator, IDisposable
    {
        bool Enabled { get; }
        IWatchable<IMediaAppStatus> Status { get; }
        IBrowsableNodeContainer Home { get; }
        /// <summary>
        /// MediaAppManager rebuilds its root browse node only when this returns true.
        /// </summary>
        bool SetEnabled(bool aValue);
        void Refresh();
        /// <summary>
        /// MediaAppManager calls this with the definition it has just read from git for an app id
        /// this handler already holds.
        /// </summary>
        void Update(IMediaApp aMediaApp);
        /// <summary>
        /// Delete is called before Close when an app leaves the repository; Close is called
        /// before Dispose when the manager shuts down.
        /// </summary>
        void Delete();
        void Close();
    }

    public interface IMediaAppObject
    {
        string Id { get; }
    }

    public interface IMediaAppMetadatum
    {
        /// <summary>
        /// Each metadatum is a plain tag/value string pair attached to a datum.
        /// </summary>
        string Tag { get; }
        string Value { get; }
    }

    public interface IMediaAppDatum : IMediaAppObject
    {
        IEnumerable<IMediaAppMetadatum> Metadata { get; }
    }

    public interface IMediaAppContainer
    {
        string Id { get; }
        string Name { get; }
        string Artist { get; }
        string Description { get; }
        string Artwork { get; }
        IEnumerable<IMediaAppObject> Children { get; }
        string Serialise();
    }

    public interface IMediaAppLink : IMediaAppObject
    {
        string Type { get; }
    }
}
