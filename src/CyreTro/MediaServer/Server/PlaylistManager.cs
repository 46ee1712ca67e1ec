/*
 * Stores playlists and their tracks as XML under the data root, and hands out their state as XML
 * text, big-endian id arrays and tokens. PlaylistManager holds the ordered list of playlists. Each
 * playlist has a PlaylistData that owns one track file. Reads and changes run under one lock, and
 * every playlist or track change rewrites the index file before that lock is released. The
 * listener is then called outside the lock: playlist-list and field changes raise
 * PlaylistsChanged, and track changes raise PlaylistChanged. The manager token and the
 * per-playlist tokens come from one counter, so a client can compare them to see what moved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Keeps the stored playlists under &lt;dataRoot&gt;/PlaylistManager: an index file with each
    /// playlist's fields and token in order, and one file of tracks per playlist. Ids count up
    /// from 1; an after-id of 0 means "at the start". Id arrays hold 4 bytes per id, big-endian.
    /// Every change moves the token on and tells the listener.
    /// </summary>
    public class PlaylistManager : IPlaylistManager, IDisposable
    {
        /// <summary>
        /// Both limits are reported through Metadata and the Max properties. kMaxPlaylists is
        /// checked in PlaylistInsert, and kMaxTracks is passed down to PlaylistData.Insert.
        /// </summary>
        private const uint kMaxPlaylists = 1000;
        private const uint kMaxTracks = 1000;
        private const string kIndexFile = "Playlists.xml";

        private readonly string iDataRoot;
        private readonly string iIconUri;
        private readonly object iLock;
        private readonly List<Playlist> iPlaylists;
        /// <summary>
        /// Next playlist id, saved in the index so ids of deleted playlists are not handed out
        /// again after a reload.
        /// </summary>
        private uint iNextId;
        /// <summary>
        /// Manager-wide change counter. Every change increments it, and inserted or changed
        /// playlists take its new value as their own token.
        /// </summary>
        private uint iToken;
        /// <summary>
        /// Held in memory only: WriteIndex does not store it, so it is null after construction and
        /// Metadata shows it as empty.
        /// </summary>
        private string iName;
        private string iHttpServerEndpoint;
        private IPlaylistManagerListener iListener;

        public PlaylistManager(string aDataRoot, string aIconUri)
        {
            // All files live in a PlaylistManager subfolder; CreateDirectory does nothing if the
            // folder already exists.
            iDataRoot = Path.Combine(aDataRoot, "PlaylistManager");
            Directory.CreateDirectory(iDataRoot);
            iIconUri = aIconUri;
            iLock = new object();
            iPlaylists = new List<Playlist>();
            iNextId = 1;
            string index = Path.Combine(iDataRoot, kIndexFile);
            // Without an index file the manager starts empty, with ids from 1 and token 0.
            // Otherwise the order, ids, fields and both counters are restored, and each playlist's
            // tracks load from its own file when its PlaylistData is built.
            if (File.Exists(index))
            {
                XElement root = XDocument.Load(index).Root;
                iNextId = (uint)root.Attribute("NextId");
                iToken = (uint)root.Attribute("Token");
                foreach (XElement e in root.Elements("Playlist"))
                {
                    // The stored filename, not the id, locates the track file, so a playlist keeps
                    // its file name across reloads.
                    Playlist playlist = new Playlist((uint)e.Attribute("Id"), (string)e.Attribute("Filename"), Path.Combine(iDataRoot, (string)e.Attribute("Filename")));
                    playlist.Name = (string)e.Attribute("Name");
                    playlist.Description = (string)e.Attribute("Description");
                    playlist.ImageId = (uint)e.Attribute("ImageId");
                    playlist.Token = (uint)e.Attribute("Token");
                    iPlaylists.Add(playlist);
                }
            }
        }

        public string Name
        {
            get
            {
                lock (iLock)
                {
                    return iName;
                }
            }
            set
            {
                lock (iLock)
                {
                    iName = value;
                }
                // The listener is called after the lock is left, as Notify does for every change.
                Notify(l => l.MetadataChanged());
            }
        }

        public uint MaxPlaylists { get { return kMaxPlaylists; } }

        public uint MaxTracks { get { return kMaxTracks; } }

        public uint Token
        {
            get
            {
                lock (iLock)
                {
                    return iToken;
                }
            }
        }

        /// <summary>
        /// True when the caller's token differs from the current one, so any change since the
        /// caller read it makes this true.
        /// </summary>
        public bool TokenChanged(uint aToken)
        {
            return aToken != Token;
        }

        public void SetListener(IPlaylistManagerListener aListener)
        {
            lock (iLock)
            {
                iListener = aListener;
            }
        }

        /// <summary>
        /// The one image, the server icon, as image id 0; its url is empty while the endpoint is
        /// unknown.
        /// </summary>
        public string ImagesXml()
        {
            lock (iLock)
            {
                string uri = iHttpServerEndpoint == null ? "" : "http://" + iHttpServerEndpoint + iIconUri;
                return new XElement("ImageList", new XElement("Entry", new XElement("Id", 0), new XElement("Uri", uri))).ToString(SaveOptions.DisableFormatting);
            }
        }

        public string Metadata()
        {
            lock (iLock)
            {
                return new XElement("Metadata", new XElement("Name", iName ?? ""), new XElement("MaxPlaylists", kMaxPlaylists), new XElement("MaxTracks", kMaxTracks)).ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// The track ids of playlist aId, or null for an unknown playlist.
        /// </summary>
        public byte[] IdArray(uint aId)
        {
            lock (iLock)
            {
                Playlist playlist = Find(aId);
                return playlist == null ? null : playlist.Data.IdArray();
            }
        }

        public byte[] PlaylistIdArray
        {
            get
            {
                lock (iLock)
                {
                    // Ids in list order, 4 bytes each: playlists 1 and 258 give 00 00 00 01 00 00
                    // 01 02.
                    return ToArray(iPlaylists.Select(p => p.Id));
                }
            }
        }

        public byte[] PlaylistTokenArray
        {
            get
            {
                lock (iLock)
                {
                    // Same order as PlaylistIdArray, so the n-th token belongs to the n-th id.
                    return ToArray(iPlaylists.Select(p => p.Token));
                }
            }
        }

        /// <summary>
        /// The metadata stored with a track, or null.
        /// </summary>
        public string Read(uint aId, uint aTrackId)
        {
            lock (iLock)
            {
                Playlist playlist = Find(aId);
                return playlist == null ? null : playlist.Data.Read(aTrackId);
            }
        }

        /// <summary>
        /// &lt;TrackList&gt; with an &lt;Entry&gt; (Id, Metadata) per known track id, or null for
        /// an unknown playlist.
        /// </summary>
        public string ReadList(uint aId, IList<uint> aIdList)
        {
            lock (iLock)
            {
                Playlist playlist = Find(aId);
                if (playlist == null)
                {
                    return null;
                }
                XElement list = new XElement("TrackList");
                // Track ids the playlist lacks are skipped, so the list can be shorter than
                // aIdList; a repeated id gives repeated entries.
                foreach (uint id in aIdList)
                {
                    string metadata = playlist.Data.Read(id);
                    if (metadata != null)
                    {
                        list.Add(new XElement("Entry", new XElement("Id", id), new XElement("Metadata", metadata)));
                    }
                }
                return list.ToString(SaveOptions.DisableFormatting);
            }
        }

        public IPlaylist PlaylistRead(uint aId)
        {
            lock (iLock)
            {
                return Find(aId);
            }
        }

        /// <summary>
        /// &lt;PlaylistList&gt; with an &lt;Entry&gt; (Id, Name, Description, ImageId) per known id.
        /// </summary>
        public string PlaylistReadList(IList<uint> aIdList)
        {
            lock (iLock)
            {
                XElement list = new XElement("PlaylistList");
                // Unknown ids drop out and the rest keep the caller's order; a null name or
                // description gives an empty element.
                foreach (Playlist p in aIdList.Select(Find).Where(p => p != null))
                {
                    list.Add(new XElement("Entry", new XElement("Id", p.Id), new XElement("Name", p.Name), new XElement("Description", p.Description), new XElement("ImageId", p.ImageId)));
                }
                return list.ToString(SaveOptions.DisableFormatting);
            }
        }

        public IPlaylist PlaylistSetName(uint aId, string aName)
        {
            // The field setters all go through Change, which moves the tokens, saves the index and
            // notifies.
            return Change(aId, p => p.Name = aName);
        }

        public IPlaylist PlaylistSetDescription(uint aId, string aDescription)
        {
            return Change(aId, p => p.Description = aDescription);
        }

        public IPlaylist PlaylistSetImageId(uint aId, uint aImageId)
        {
            return Change(aId, p => p.ImageId = aImageId);
        }

        /// <summary>
        /// Null when aAfterId is unknown or the limit is reached.
        /// </summary>
        public IPlaylist PlaylistInsert(uint aAfterId, string aName, string aDescription, uint aImageId)
        {
            Playlist playlist;
            lock (iLock)
            {
                // The position is found before the limit check; an aAfterId of 0 puts the playlist
                // first.
                int index = IndexAfter(aAfterId);
                if (index < 0 || iPlaylists.Count >= kMaxPlaylists)
                {
                    return null;
                }
                // The id and filename come from the counter: id 12 gets 12.xml, which is first
                // written only when a track change saves it.
                uint id = iNextId++;
                string filename = id + ".xml";
                playlist = new Playlist(id, filename, Path.Combine(iDataRoot, filename));
                playlist.Name = aName;
                playlist.Description = aDescription;
                playlist.ImageId = aImageId;
                // The new playlist takes the incremented manager token, so with iToken at 7 both
                // become 8.
                playlist.Token = ++iToken;
                iPlaylists.Insert(index, playlist);
                WriteIndex();
            }
            Notify(l => l.PlaylistsChanged());
            return playlist;
        }

        public IPlaylist PlaylistDelete(uint aId)
        {
            Playlist playlist;
            lock (iLock)
            {
                playlist = Find(aId);
                if (playlist == null)
                {
                    return null;
                }
                // The playlist leaves the list before its track file is deleted and the index
                // rewritten. The manager token moves, but the removed playlist keeps its old
                // token.
                iPlaylists.Remove(playlist);
                ++iToken;
                playlist.Data.Remove();
                WriteIndex();
            }
            Notify(l => l.PlaylistsChanged());
            return playlist;
        }

        public IPlaylist PlaylistMove(uint aId, uint aAfterId)
        {
            Playlist playlist;
            lock (iLock)
            {
                playlist = Find(aId);
                // An aAfterId equal to aId is refused, because once the playlist is removed its
                // own position can no longer be found.
                if (playlist == null || aAfterId == aId || IndexAfter(aAfterId) < 0)
                {
                    return null;
                }
                // Removal comes first and IndexAfter is called again, since removing shifts later
                // positions. Moving id 1 after id 3 in [1,2,3] removes 1, finds 3 at index 1 and
                // inserts at 2, giving [2,3,1].
                iPlaylists.Remove(playlist);
                iPlaylists.Insert(IndexAfter(aAfterId), playlist);
                // Only the manager token moves; the moved playlist's token stays as it was.
                ++iToken;
                WriteIndex();
            }
            Notify(l => l.PlaylistsChanged());
            return playlist;
        }

        /// <summary>
        /// Null, with aTrackId 0, when the playlist or aAfterId is unknown or the playlist is full.
        /// </summary>
        public IPlaylist Insert(uint aId, uint aAfterId, string aMetadata, out uint aTrackId)
        {
            // trackId is captured by the lambda so the new id can leave ChangeTracks. It stays 0
            // when the playlist is unknown and the lambda never runs.
            uint trackId = 0;
            IPlaylist playlist = ChangeTracks(aId, p =>
            {
                trackId = p.Data.Insert(aAfterId, aMetadata, kMaxTracks);
                return trackId != 0;
            });
            aTrackId = trackId;
            return playlist;
        }

        public IPlaylist Delete(uint aId, uint aTrackId)
        {
            return ChangeTracks(aId, p =>
            {
                // Returns true even when no track matched, so an unknown track id still moves the
                // tokens and notifies.
                p.Data.Delete(aTrackId);
                return true;
            });
        }

        public IPlaylist DeleteAll(uint aId)
        {
            return ChangeTracks(aId, p =>
            {
                p.Data.DeleteAll();
                return true;
            });
        }

        public void SetHttpServerEndpoint(string aValue)
        {
            lock (iLock)
            {
                // An unchanged endpoint returns early, so the listener hears ImagesChanged only
                // when the value differs.
                if (iHttpServerEndpoint == aValue)
                {
                    return;
                }
                iHttpServerEndpoint = aValue;
            }
            Notify(l => l.ImagesChanged());
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Linear search in list order; null when absent.
        /// </summary>
        private Playlist Find(uint aId)
        {
            return iPlaylists.FirstOrDefault(p => p.Id == aId);
        }

        /// <summary>
        /// The list index just after playlist aAfterId (0 = the start), or -1 if it is unknown.
        /// </summary>
        private int IndexAfter(uint aAfterId)
        {
            if (aAfterId == 0)
            {
                return 0;
            }
            // With playlists [5,9], aAfterId 9 gives 2 (the end) and aAfterId 7 gives -1.
            int index = iPlaylists.FindIndex(p => p.Id == aAfterId);
            return index < 0 ? -1 : index + 1;
        }

        private IPlaylist Change(uint aId, Action<Playlist> aChange)
        {
            Playlist playlist;
            lock (iLock)
            {
                playlist = Find(aId);
                if (playlist == null)
                {
                    return null;
                }
                // The change runs first, then the playlist takes the incremented manager token
                // before the index is saved.
                aChange(playlist);
                playlist.Token = ++iToken;
                WriteIndex();
            }
            Notify(l => l.PlaylistsChanged());
            return playlist;
        }

        private IPlaylist ChangeTracks(uint aId, Func<Playlist, bool> aChange)
        {
            Playlist playlist;
            lock (iLock)
            {
                playlist = Find(aId);
                // A false result from aChange, such as a refused track insert, returns null
                // without touching the tokens or the index.
                if (playlist == null || !aChange(playlist))
                {
                    return null;
                }
                playlist.Token = ++iToken;
                // The index is rewritten because it holds the playlist's new token; the track file
                // itself was already saved by PlaylistData.
                WriteIndex();
            }
            Notify(l => l.PlaylistChanged());
            return playlist;
        }

        /// <summary>
        /// Rewrites the whole index from the in-memory list; every caller holds the lock. Null
        /// names and descriptions are saved as empty text, so they load back as empty strings.
        /// </summary>
        private void WriteIndex()
        {
            XElement root = new XElement("Playlists", new XAttribute("NextId", iNextId), new XAttribute("Token", iToken));
            foreach (Playlist p in iPlaylists)
            {
                root.Add(new XElement("Playlist", new XAttribute("Id", p.Id), new XAttribute("Filename", p.Filename), new XAttribute("Name", p.Name ?? ""),
                    new XAttribute("Description", p.Description ?? ""), new XAttribute("ImageId", p.ImageId), new XAttribute("Token", p.Token)));
            }
            root.Save(Path.Combine(iDataRoot, kIndexFile));
        }

        private void Notify(Action<IPlaylistManagerListener> aAction)
        {
            // The listener is copied under the lock and called outside it, so the lock is not held
            // while the handler runs.
            IPlaylistManagerListener listener;
            lock (iLock)
            {
                listener = iListener;
            }
            if (listener != null)
            {
                aAction(listener);
            }
        }

        internal static byte[] ToArray(IEnumerable<uint> aIds)
        {
            // Big-endian: each id gives its top byte first, down to the low byte. An empty
            // sequence gives an empty array.
            return aIds.SelectMany(id => new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id }).ToArray();
        }

        private class Playlist : IPlaylist
        {
            /// <summary>
            /// Building the PlaylistData loads the track file at aPath if one exists.
            /// </summary>
            public Playlist(uint aId, string aFilename, string aPath)
            {
                Id = aId;
                Filename = aFilename;
                Data = new PlaylistData(aPath);
            }

            public uint Id { get; private set; }
            public string Filename { get; private set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public uint ImageId { get; set; }
            public uint Token { get; set; }
            public PlaylistData Data { get; private set; }
        }
    }

    /// <summary>
    /// The tracks of one playlist, in order, kept in one file: each track's id and the metadata it
    /// was inserted with. Track ids count up from 1 within the playlist.
    /// </summary>
    internal class PlaylistData : IPlaylistData
    {
        private readonly string iPath;
        private readonly List<KeyValuePair<uint, string>> iTracks;
        /// <summary>
        /// Per-playlist track id counter, saved as the NextId attribute so deleted track ids are
        /// not reused after a reload.
        /// </summary>
        private uint iNextId;

        public PlaylistData(string aPath)
        {
            iPath = aPath;
            iTracks = new List<KeyValuePair<uint, string>>();
            iNextId = 1;
            // A missing file means no tracks yet; a new playlist has none until its first track
            // change writes the file.
            if (File.Exists(iPath))
            {
                XElement root = XDocument.Load(iPath).Root;
                iNextId = (uint)root.Attribute("NextId");
                foreach (XElement e in root.Elements("Track"))
                {
                    // Metadata is the element's text: Write stores it escaped as XML text, and it
                    // is read back unescaped here.
                    iTracks.Add(new KeyValuePair<uint, string>((uint)e.Attribute("Id"), e.Value));
                }
            }
        }

        public byte[] IdArray()
        {
            return PlaylistManager.ToArray(iTracks.Select(t => t.Key));
        }

        public string Read(uint aTrackId)
        {
            // The first track with that id, or null.
            return iTracks.Where(t => t.Key == aTrackId).Select(t => t.Value).FirstOrDefault();
        }

        /// <summary>
        /// 0 when aAfterId (0 = the start) is unknown or the playlist already holds aMaxTracks.
        /// </summary>
        public uint Insert(uint aAfterId, string aMetadata, uint aMaxTracks)
        {
            // FindIndex gives -1 for an unknown id, so index becomes 0. With tracks [4,7],
            // aAfterId 7 gives 2, while aAfterId 9 gives 0 and is refused below.
            int index = aAfterId == 0 ? 0 : iTracks.FindIndex(t => t.Key == aAfterId) + 1;
            // && binds tighter than ||. The insert is refused when an after-id was given but not
            // found, or when the playlist is already full.
            if (index == 0 && aAfterId != 0 || iTracks.Count >= aMaxTracks)
            {
                return 0;
            }
            uint id = iNextId++;
            iTracks.Insert(index, new KeyValuePair<uint, string>(id, aMetadata));
            Write();
            return id;
        }

        public void Delete(uint aId)
        {
            // Unknown ids remove nothing, but the file is still rewritten.
            iTracks.RemoveAll(t => t.Key == aId);
            Write();
        }

        public void DeleteAll()
        {
            iTracks.Clear();
            Write();
        }

        public void Remove()
        {
            // Called on playlist delete; File.Delete does not throw when the file is absent.
            File.Delete(iPath);
        }

        private void Write()
        {
            // The whole file is rewritten on each change, with NextId, so the counter survives a
            // reload.
            new XElement("Tracks", new XAttribute("NextId", iNextId), iTracks.Select(t => new XElement("Track", new XAttribute("Id", t.Key), t.Value))).Save(iPath);
        }
    }
}
