/*
 * Writes the results of a folder analysis into the database. Each public method opens one
 * transaction through the given mutator, changes the records for a folder or a root, and calls the
 * change callback inside that transaction. Adding creates the folder record and then its items.
 * Updating reads the folder's old album ids keyed by title, deletes its items, rebuilds them
 * reusing those ids and then updates the folder record. Audio items and playlist entries carry the
 * same realm, root, folder, path and hash tags, so removing by folder or by root reaches both
 * kinds.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class FolderAnalysedHandler : IFolderAnalysedHandler
    {
        private IDatabase iDatabase;
        private ITagManager iTagManager;
        private Action iChanged;

        /// <summary>
        /// Issues a new album id inside the transaction whenever no earlier id can be reused.
        /// </summary>
        private AlbumIdDispenser iAlbumIdDispenser;

        public FolderAnalysedHandler(IDatabase aDatabase, ITagManager aTagManager, Action aChanged)
        {
            iDatabase = aDatabase;
            iTagManager = aTagManager;
            iChanged = aChanged;

            iAlbumIdDispenser = new AlbumIdDispenser(iTagManager.Audio.Album);
        }

        private void AddTracks(ITransaction aTransaction, IFolder aRoot, IFolder aFolder, DirectoryInfo aDirectory, IAnalysedFolder aAnalysed, Dictionary<string, string> aAlbumIds)
        {
            Dictionary<string, string> availableAlbums;
            string albumId;

            // Works on a copy, so the caller's map stays unchanged and each reused id can be
            // removed after one use; a null map gives every album a new id.
            availableAlbums = aAlbumIds == null ? new Dictionary<string, string>() : new Dictionary<string, string>(aAlbumIds);

            foreach (var album in aAnalysed.AudioAlbums)
            {
                var albumTitle = album.Metadata.Where(m => m.Tag == iTagManager.Audio.AlbumTitle).FirstOrDefault();
                // An album with no title metadatum always gets a new id. Example: if the old map
                // holds one title and two albums now share it, the first takes the old id and the
                // second gets a fresh one, because the entry is removed after use.
                if (albumTitle != null && availableAlbums.ContainsKey(albumTitle.Value))
                {
                    albumId = availableAlbums[albumTitle.Value];

                    availableAlbums.Remove(albumTitle.Value);
                }
                else
                {
                    albumId = iAlbumIdDispenser.AllocCode(aTransaction);
                }

                foreach (var item in album.Items)
                {
                    var child = aTransaction.CreateItem();

                    // The full path under aDirectory is stored as the path tag and is also hashed,
                    // as UTF-8 bytes, for the global hash tag.
                    var itemFullName = item.FullName(aDirectory);

                    var bytes = Encoding.UTF8.GetBytes(itemFullName);
                    var itemHash = new Hash(bytes);

                    aTransaction.AddMetadatum(child, iTagManager.System.Realm, TagRealm.Server.ToString());
                    aTransaction.AddMetadatum(child, iTagManager.System.Root, aRoot.Key);
                    aTransaction.AddMetadatum(child, iTagManager.System.Folder, aFolder.Key);
                    aTransaction.AddMetadatum(child, iTagManager.System.Path, itemFullName);
                    aTransaction.AddMetadatum(child, iTagManager.Global.Hash, itemHash.ToString());
                    aTransaction.AddMetadatum(child, iTagManager.Audio.Album, albumId);

                    if (album.Artwork != null)
                    {
                        var artworkFullName = album.Artwork.FullName(aDirectory);
                        aTransaction.AddMetadatum(child, iTagManager.Audio.AlbumArtworkFilename, artworkFullName);
                    }

                    // Every track gets the album-wide metadata first and then its own, so each
                    // item carries the full set.
                    foreach (var metadatum in album.Metadata)
                    {
                        aTransaction.AddMetadatum(child, metadatum.Tag, metadatum.Value);
                    }

                    foreach (var metadatum in item.Metadata)
                    {
                        aTransaction.AddMetadatum(child, metadatum.Tag, metadatum.Value);
                    }
                }
            }

            foreach (var playlist in aAnalysed.Playlists)
            {
                var playlistFullName = playlist.FullName(aDirectory);

                // This item gets no metadata of its own; its string form is written on every entry
                // below as the playlist tag, which ties the entries to one playlist.
                var playlistItem = aTransaction.CreateItem();

                foreach (var item in playlist.Data)
                {
                    var child = aTransaction.CreateItem();

                    // Existing code prefers raw URIs to other formats.
                    // Happens to serve our M3U purpose better anyway.
                    string uri = Uri.UnescapeDataString(item.Uri.AbsoluteUri);

                    // An entry with a file URI records its local path; any other entry records the
                    // playlist file's path.
                    var fileName = playlistFullName;
                    if (item.Uri.IsFile)
                    {
                        fileName = Uri.UnescapeDataString(item.Uri.LocalPath);
                    }

                    // Unlike audio items, the hash here comes from the unescaped URI text, not
                    // from the path bytes.
                    var hash = uri.Hash();

                    aTransaction.AddMetadatum(child, iTagManager.System.Realm, TagRealm.Playlist.ToString());
                    aTransaction.AddMetadatum(child, iTagManager.System.Root, aRoot.Key);
                    aTransaction.AddMetadatum(child, iTagManager.System.Folder, aFolder.Key);
                    aTransaction.AddMetadatum(child, iTagManager.System.Path, fileName);
                    aTransaction.AddMetadatum(child, iTagManager.Global.Hash, hash);
                    aTransaction.AddMetadatum(child, iTagManager.Playlist.Playlist, playlistItem.ToString());
                    aTransaction.AddMetadatum(child, iTagManager.Playlist.PlaylistType, "scanned");
                    aTransaction.AddMetadatum(child, iTagManager.Playlist.PlaylistTitle, Path.GetFileNameWithoutExtension(playlist.Name));
                    aTransaction.AddMetadatum(child, iTagManager.Playlist.Uri, uri);

                    // Artist, title and duration are stored only when present; the M3U scanner
                    // uses empty strings and zero for values it did not find.
                    if (!string.IsNullOrEmpty(item.Artist))
                    {
                        aTransaction.AddMetadatum(child, iTagManager.Playlist.Artist, item.Artist);
                    }
                    if (!string.IsNullOrEmpty(item.Title))
                    {
                        aTransaction.AddMetadatum(child, iTagManager.Playlist.Title, item.Title);
                    }
                    if (item.Duration > 0)
                    {
                        aTransaction.AddMetadatum(child, iTagManager.Playlist.Duration, item.Duration.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every datum whose folder tag is this folder's key, which covers both audio items
        /// and playlist entries.
        /// </summary>
        private void RemoveTracks(ITransaction aTransaction, IFolder aRoot, IFolder aFolder)
        {
            var folderSet = aTransaction.Where(null, iTagManager.System.Folder, aFolder.Key);
            aTransaction.Remove(folderSet);
        }

        public void AddFolder(IDatabaseMutator aMutator, IAddedFolder aAddedFolder, IAnalysedFolder aAnalysed)
        {
            aMutator.Modify(delegate(ITransaction aTransaction)
            {
                // The folder record must exist first, because its key is written on every new
                // item.
                var createdFolder = aAddedFolder.UpdateFolderDatabase(aTransaction);

                AddTracks(aTransaction, aAddedFolder.Root, createdFolder, aAddedFolder.DirectoryInfo, aAnalysed, null);

                iChanged();
            });
        }

        public void UpdateFolder(IDatabaseMutator aMutator, IModifiedFolder aModifiedFolder, IAnalysedFolder aAnalysed)
        {
            aMutator.Modify(delegate(ITransaction aTransaction)
            {
                // The old album ids have to be read before the items are removed, or they would be
                // gone.
                var folderSet = aTransaction.Where(null, iTagManager.System.Folder, aModifiedFolder.Self.Key);
                var albumIdData = aTransaction.Evaluate(folderSet, iTagManager.Audio.Album);

                // Groups the folder's album-tagged data by album title and keeps the album id of
                // the first datum in each group, which gives a map from title to id.
                var albumIds = 
                    albumIdData
                        .GroupBy(datum => datum.First(iTagManager.Audio.AlbumTitle))
                        .ToDictionary(
                            group => group.Key.Value,
                            group => group.First().First(iTagManager.Audio.Album).Value
                        );

                RemoveTracks(aTransaction, aModifiedFolder.Root, aModifiedFolder.Self);

                AddTracks(aTransaction, aModifiedFolder.Root, aModifiedFolder.Self, aModifiedFolder.DirectoryInfo, aAnalysed, albumIds);

                // The folder record is updated only after its items are rebuilt, in the same
                // transaction.
                aModifiedFolder.UpdateFolderDatabase(aTransaction);

                iChanged();
            });
        }

        public void RemoveFolder(IDatabaseMutator aMutator, IRemovedFolder aRemovedFolder)
        {
            aMutator.Modify(delegate(ITransaction aTransaction)
            {
                RemoveTracks(aTransaction, aRemovedFolder.Root, aRemovedFolder.Self);
                aRemovedFolder.UpdateFolderDatabase(aTransaction);

                iChanged();
            });
        }

        public void RemoveTree(IDatabaseMutator aMutator, IFolder aRoot)
        {
            aMutator.Modify(delegate(ITransaction aTransaction)
            {
                // One removal takes every datum tagged with this root's key, across all the
                // folders beneath it.
                var rootSet = aTransaction.Where(null, iTagManager.System.Root, aRoot.Key);
                aTransaction.Remove(rootSet);

                iChanged();
            });
        }
    }
}
