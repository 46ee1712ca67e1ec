/*
 * Declares the media server's interfaces. They cover a begin/end transaction bracket and browse
 * sessions that move from home, up a number of levels or down by id, each raising ContentsChanged.
 * They also cover database mutation through a callback that receives a transaction, and the
 * analysed views of a folder's audio, video and image albums, items and playlists. A handler
 * receives those analyses, together with a mutator, for added, modified and removed folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.MediaServer;
using CyreTro.Http;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// Exposes a begin call and an end call so that a group of operations can be bracketed as one
    /// unit.
    /// </summary>
    public interface IAtomicHandler
    {
        void BeginTransaction();
        void EndTransaction();
    }
}

namespace CyreTro.MediaServer.Server
{
    internal interface ICacheListener
    {
        void RemovedFromCache();
    }

    public interface IBrowseHandler
    {
        IBrowseSession CreateBrowseSession();
    }

    public interface IBrowseManager
    {
        IWatchable<string> BrowsePort { get; }
        bool SetBrowsePort(string aValue);
    }

    public interface IBrowseTreeManager
    {
        IWatchable<bool> BrowseTreeEnabled { get; }
        void SetBrowseTreeEnabled(bool aValue);
    }

    public interface IBrowseSession : IDisposable
    {
        IBrowseContainer Home();
        IBrowseContainer Refresh();
        /// <summary>
        /// Up takes a level count, so one call can climb several containers; each navigation call
        /// returns the container reached.
        /// </summary>
        IBrowseContainer Up(uint aLevels);
        IBrowseContainer Down(string aId);

        event EventHandler<EventArgs> ContentsChanged;
    }

    public interface IDatabaseMutator
    {
        /// <summary>
        /// The mutation is passed as a delegate that receives the transaction, so the
        /// implementation decides when that transaction exists around the caller's changes.
        /// </summary>
        void Modify(Action<ITransaction> aMutation);
    }

    public interface IBrowsable
    {
        IBrowsableObject Metadata(string aId);
        IEnumerable<IBrowsableObject> Children(string aId);

        event EventHandler<EventArgs> ContentsChanged;
    }

    public interface IBrowsableObject
    {
        string Id { get; }
        string ParentId { get; }
        uint UpdateId { get; }
    }

    public interface IBrowsableDatum : IBrowsableObject
    {
        IEnumerable<IMetadatum> Metadata { get; }
    }

    public interface IBrowsableContainer : IBrowsableObject
    {
// Common
        string Name { get; }
 
// audio items
        string Artist { get; }

// picture items
        string Description { get; }
        string Artwork { get; }
    }

    /// <summary>
    /// PresentDatum maps a stored datum to the form that is handed out. The Encode methods convert
    /// where, match and free-text search queries into the form used against the database.
    /// </summary>
    public interface IDatabaseFilter
    {
        IDatum PresentDatum(IDatum aDatum);
        IMetadatum EncodeWhereQuery(IMetadatum aMetadatum);
        IMetadatum EncodeMatchQuery(IMetadatum aMetadatum);
        string EncodeSearchQuery(string aSearchQuery);
    }

    public interface IAddedFolder
    {
        DirectoryInfo DirectoryInfo { get; }
        IFolder Parent { get; }
        IFolder Root { get; }

        /// <summary>
        /// Takes the transaction to write into and returns the resulting IFolder for the added
        /// directory.
        /// </summary>
        IFolder UpdateFolderDatabase(ITransaction aTransaction);
    }

    public interface IAnalysedDatum
    {
        IEnumerable<IMetadatum> Metadata { get; }
    }

    public interface IAnalysedItem : IAnalysedDatum
    {
        string Name { get; }
    }

    public interface IAnalysedAudioAlbum : IAnalysedDatum
    {
        IEnumerable<IAnalysedAudioItem> Items { get; }
        IAnalysedImageItem Artwork { get; }
    }

    /// <summary>
    /// Groups one folder's analysis by media kind: albums and loose items for audio, video and
    /// images, plus playlists.
    /// </summary>
    public interface IAnalysedFolder
    {
        IEnumerable<IAnalysedAudioAlbum> AudioAlbums { get; }
        IEnumerable<IAnalysedAudioItem> AudioItems { get; }
        IEnumerable<IAnalysedVideoAlbum> VideoAlbums { get; }
        IEnumerable<IAnalysedVideoItem> VideoItems { get; }
        IEnumerable<IAnalysedImageAlbum> ImageAlbums { get; }
        IEnumerable<IAnalysedImageItem> ImageItems { get; }
        IEnumerable<IFolderPlaylist> Playlists { get; }
    }

    public interface IAnalysedVideoAlbum : IAnalysedDatum
    {
        IEnumerable<IAnalysedVideoItem> Items { get; }
        IAnalysedImageItem Artwork { get; }
    }

    public interface IAnalysedImageAlbum : IAnalysedDatum
    {
        IEnumerable<IAnalysedImageItem> Items { get; }
        IAnalysedImageItem Artwork { get; }
    }

    /// <summary>
    /// All four methods receive the IDatabaseMutator, so database changes go through its Modify
    /// callback. RemoveTree takes the root folder and no analysis.
    /// </summary>
    public interface IFolderAnalysedHandler
    {
        void AddFolder(IDatabaseMutator aMutator, IAddedFolder aAddedFolder, IAnalysedFolder aAnalysed);
        void UpdateFolder(IDatabaseMutator aMutator, IModifiedFolder aModifiedFolder, IAnalysedFolder aAnalysed);
        void RemoveFolder(IDatabaseMutator aMutator, IRemovedFolder aRemovedFolder);
        void RemoveTree(IDatabaseMutator aMutator, IFolder aRoot);
    }

    public interface IFolderAnalyser
    {
        IAnalysedFolder Analyse(IFolderContents aContents);
    }

    public interface IBrowseContainer
    {
        /// <summary>
        /// The container's position, given as a sequence of string segments.
        /// </summary>
        IEnumerable<string> Location { get; }
    }

    public interface IContainerArtworkPathProvider
    {
        /// <summary>
        /// ResourceLocatorContainerArtwork implements this and returns null for any tag it has no
        /// locator registered for.
        /// </summary>
        string CreatePath(ITag aTag, string aValue);
    }

    public interface IBrowseNodeCacher
    {
        void Queue(IBrowseNode aNode);
    }

}
