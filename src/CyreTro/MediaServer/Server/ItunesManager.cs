using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    class ItunesStatus : IItunesStatus
    {
        private readonly bool iIsRefreshing;
        private readonly string iLastScan;
        private readonly string iLocation;

        public ItunesStatus(bool aIsRefreshing, string aLastScan, string aLocation)
        {
            iIsRefreshing = aIsRefreshing;
            iLastScan = aLastScan;
            iLocation = aLocation;
        }

        public bool IsRefreshing
        {
            get { return iIsRefreshing; }
        }

        public string LastScan
        {
            get { return iLastScan; }
        }

        public string Location
        {
            get { return iLocation; }
        }
    }

    class ItunesPlaylist
    {
        private readonly string iId;
        private readonly string iName;
        private readonly List<List<IMetadatum>> iTracks;

        public ItunesPlaylist(string aId, string aName)
        {
            iId = aId;
            iName = aName;
            iTracks = new List<List<IMetadatum>>();
        }

        public string Id
        {
            get { return iId; }
        }

        public string Name
        {
            get { return iName; }
        }

        public List<List<IMetadatum>> Tracks
        {
            get { return iTracks; }
        }
    }

    /// <summary>
    /// Offers the playlists of the user's iTunes library XML as the browsable source "itunes" and serves their files
    /// under /itunes/&lt;track id&gt;. The file is read on the manager's own thread at start (when enabled), on request
    /// and whenever it changes; settings are kept in &lt;data root&gt;/Itunes/settings.
    /// </summary>
    public class ItunesManager : IItunesManager, IBrowsable, IHttpResourceLocator, IDisposable
    {
        private const string kId = "itunes";
        private const int kCheckIntervalMs = 1000;

        private readonly string iDefaultLocation;
        private readonly ITagManager iTagManager;
        private readonly Settings iSettings;
        private readonly IWatchableThread iWatchableThread;
        private readonly Watchable<bool> iEnabled;
        private readonly Watchable<IItunesStatus> iStatus;
        private readonly object iLock;
        private readonly AutoResetEvent iRefresh;
        private readonly Thread iThread;

        private DateTime iLastWrite;
        private string iLocation;
        private string iLastScan;
        private bool iRefreshing;
        private bool iDisposed;
        private uint iUpdateId;
        private List<ItunesPlaylist> iPlaylists;
        private Dictionary<string, string> iFiles;

        /// <summary>
        /// aAppRoot, aDatumTransformers and aImageResourceLocator are not used: the library XML names no artwork
        /// and its album artists are shown as written.
        /// </summary>
        public ItunesManager(string aAppRoot, string aDataRoot, IWatchableThread aWatchableThread, ITagManager aTagManager, DatumTransformers aDatumTransformers, string aDefaultLocation, IImageResourceLocator aImageResourceLocator)
        {
            iDefaultLocation = aDefaultLocation;
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;

            string dataRoot = Path.Combine(aDataRoot, "Itunes");
            Directory.CreateDirectory(dataRoot);
            Dictionary<string, string> defaults = new Dictionary<string, string>();
            defaults["enabled"] = "false";
            defaults["location"] = aDefaultLocation;
            iSettings = new Settings(dataRoot, defaults);
            iLocation = iSettings["location"];

            iLock = new object();
            iPlaylists = new List<ItunesPlaylist>();
            iFiles = new Dictionary<string, string>();
            iEnabled = new Watchable<bool>(aWatchableThread, kId, iSettings["enabled"] == "true");
            iStatus = new Watchable<IItunesStatus>(aWatchableThread, kId, new ItunesStatus(false, null, iLocation));

            iRefresh = new AutoResetEvent(iEnabled.Value);
            iThread = new Thread(Run);
            iThread.IsBackground = true;
            iThread.Name = "Itunes";
            iThread.Start();
        }

        public IWatchable<bool> ItunesEnabled
        {
            get { return iEnabled; }
        }

        public IWatchable<IItunesStatus> ItunesStatus
        {
            get { return iStatus; }
        }

        public string ItunesDefaultLocation
        {
            get { return iDefaultLocation; }
        }

        public void SetItunesEnabled(bool aValue)
        {
            lock (iLock)
            {
                iSettings["enabled"] = aValue ? "true" : "false";
            }
            iEnabled.Update(aValue);
            if (aValue)
            {
                iRefresh.Set();
            }
        }

        public void SetItunesLocation(string aValue)
        {
            lock (iLock)
            {
                iLocation = aValue;
                iSettings["location"] = aValue;
            }
            ScheduleStatus();
            RefreshItunes();
        }

        public void RefreshItunes()
        {
            if (iEnabled.Value)
            {
                iRefresh.Set();
            }
        }

        /// <summary>
        /// Status changes are scheduled, not executed, so this thread never waits for the watchable thread (which
        /// may be the one disposing the manager).
        /// </summary>
        private void ScheduleStatus()
        {
            IItunesStatus status;
            lock (iLock)
            {
                status = new ItunesStatus(iRefreshing, iLastScan, iLocation);
            }
            iWatchableThread.Schedule(() => iStatus.Update(status));
        }

        private void Run()
        {
            for (;;)
            {
                // Besides each request, the file is checked once a second and read again when it has changed.
                bool requested = iRefresh.WaitOne(kCheckIntervalMs);
                string location;
                lock (iLock)
                {
                    if (iDisposed)
                    {
                        return;
                    }
                    location = iLocation;
                    if (!requested && !(iEnabled.Value && File.GetLastWriteTimeUtc(location) != iLastWrite))
                    {
                        continue;
                    }
                    iLastWrite = File.GetLastWriteTimeUtc(location);
                    iRefreshing = true;
                }
                ScheduleStatus();

                List<ItunesPlaylist> playlists = new List<ItunesPlaylist>();
                Dictionary<string, string> files = new Dictionary<string, string>();
                string lastScan;
                try
                {
                    Read(location, playlists, files);
                    lastScan = string.Format("{0:yyyy-MM-dd HH:mm:ss}: {1} tracks, {2} playlists", DateTime.Now, files.Count, playlists.Count);
                }
                catch (Exception e)
                {
                    playlists.Clear();
                    files.Clear();
                    lastScan = "Error: " + e.Message;
                    Log.Write("itunes", "{0}: {1}", location, e.Message);
                }

                lock (iLock)
                {
                    iPlaylists = playlists;
                    iFiles = files;
                    iLastScan = lastScan;
                    iRefreshing = false;
                    iUpdateId++;
                }
                ScheduleStatus();
                EventHelper.SafeInvoke(ContentsChanged, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads the Tracks dict and the Playlists array of the library plist into playlists of track metadata and
        /// a map from track id to file path.
        /// </summary>
        private void Read(string aLocation, List<ItunesPlaylist> aPlaylists, Dictionary<string, string> aFiles)
        {
            XmlDocument document = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            // The plist DOCTYPE names a DTD on the web: it is neither fetched nor processed.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(aLocation, settings))
            {
                document.Load(reader);
            }

            Dictionary<string, XmlElement> library = ReadDict(document.SelectSingleNode("/plist/dict"));
            Dictionary<string, List<IMetadatum>> tracks = new Dictionary<string, List<IMetadatum>>();
            foreach (KeyValuePair<string, XmlElement> track in ReadDict(library["Tracks"]))
            {
                tracks.Add(track.Key, ReadTrack(track.Key, ReadDict(track.Value), aFiles));
            }

            foreach (XmlElement element in library["Playlists"].ChildNodes.OfType<XmlElement>())
            {
                Dictionary<string, XmlElement> dict = ReadDict(element);
                ItunesPlaylist playlist = new ItunesPlaylist(dict["Playlist ID"].InnerText, dict["Name"].InnerText);
                XmlElement items;
                if (dict.TryGetValue("Playlist Items", out items))
                {
                    foreach (XmlElement item in items.ChildNodes.OfType<XmlElement>())
                    {
                        List<IMetadatum> metadata;
                        if (tracks.TryGetValue(ReadDict(item)["Track ID"].InnerText, out metadata))
                        {
                            playlist.Tracks.Add(metadata);
                        }
                    }
                }
                aPlaylists.Add(playlist);
            }
        }

        private List<IMetadatum> ReadTrack(string aId, Dictionary<string, XmlElement> aTrack, Dictionary<string, string> aFiles)
        {
            var audio = iTagManager.Audio;
            List<IMetadatum> metadata = new List<IMetadatum>();
            Add(metadata, audio.Title, aTrack, "Name");
            Add(metadata, audio.Artist, aTrack, "Artist");
            Add(metadata, audio.AlbumTitle, aTrack, "Album");
            Add(metadata, audio.AlbumArtist, aTrack, "Album Artist");
            Add(metadata, audio["genre"], aTrack, "Genre");
            Add(metadata, audio["composer"], aTrack, "Composer");
            Add(metadata, audio["year"], aTrack, "Year");
            Add(metadata, audio["track"], aTrack, "Track Number");
            Add(metadata, audio.Disc, aTrack, "Disc Number");
            Add(metadata, audio["samplerate"], aTrack, "Sample Rate");

            XmlElement element;
            // Total Time is in ms and Bit Rate in kbit/s; the tags take whole seconds and bit/s.
            if (aTrack.TryGetValue("Total Time", out element))
            {
                metadata.Add(new Metadatum(audio.Duration, (long.Parse(element.InnerText) / 1000).ToString()));
            }
            if (aTrack.TryGetValue("Bit Rate", out element))
            {
                metadata.Add(new Metadatum(audio["bitrate"], (long.Parse(element.InnerText) * 1000).ToString()));
            }
            if (aTrack.TryGetValue("Location", out element))
            {
                Uri uri = new Uri(element.InnerText);
                if (uri.IsFile)
                {
                    string path = Uri.UnescapeDataString(uri.AbsolutePath);
                    aFiles.Add(aId, path);
                    string codec = GetCodec(path);
                    if (codec != null)
                    {
                        metadata.Add(new Metadatum(audio.Codec, codec));
                    }
                }
            }
            metadata.Add(new Metadatum(audio.Uri, "/" + kId + "/" + aId));
            return metadata;
        }

        private static void Add(List<IMetadatum> aMetadata, ITag aTag, Dictionary<string, XmlElement> aTrack, string aKey)
        {
            XmlElement element;
            if (aTrack.TryGetValue(aKey, out element))
            {
                aMetadata.Add(new Metadatum(aTag, element.InnerText));
            }
        }

        /// <summary>
        /// A plist dict is a run of key elements, each followed by its value element.
        /// </summary>
        private static Dictionary<string, XmlElement> ReadDict(XmlNode aDict)
        {
            Dictionary<string, XmlElement> dict = new Dictionary<string, XmlElement>();
            string key = null;
            foreach (XmlElement element in aDict.ChildNodes.OfType<XmlElement>())
            {
                if (element.Name == "key")
                {
                    key = element.InnerText;
                }
                else if (key != null)
                {
                    dict[key] = element;
                    key = null;
                }
            }
            return dict;
        }

        private static string GetCodec(string aPath)
        {
            switch (Path.GetExtension(aPath).ToLowerInvariant())
            {
                case ".mp3":
                    return "mp3";
                case ".flac":
                    return "flac";
                case ".m4a":
                    return "aac";
                case ".wma":
                    return "wma";
                case ".ogg":
                    return "vorbis";
                default:
                    return null;
            }
        }

        #region IBrowsable

        /// <summary>
        /// Ids below the root are "&lt;playlist id&gt;" for a playlist and "&lt;playlist id&gt;#&lt;index&gt;" for
        /// its track at that index.
        /// </summary>
        public IBrowsableObject Metadata(string aId)
        {
            lock (iLock)
            {
                if (string.IsNullOrEmpty(aId))
                {
                    return new BrowsableContainer(kId, "0", iUpdateId, "iTunes", null, null, null);
                }
                string[] split = aId.Split(new char[] { '#' }, 2);
                ItunesPlaylist playlist = iPlaylists.FirstOrDefault(p => p.Id == split[0]);
                if (playlist == null)
                {
                    return null;
                }
                if (split.Length == 1)
                {
                    return CreateContainer(playlist);
                }
                int index;
                if (int.TryParse(split[1], out index) && index >= 0 && index < playlist.Tracks.Count)
                {
                    return CreateDatum(playlist, index);
                }
                return null;
            }
        }

        public IEnumerable<IBrowsableObject> Children(string aId)
        {
            lock (iLock)
            {
                if (string.IsNullOrEmpty(aId))
                {
                    return iPlaylists.Select(p => (IBrowsableObject)CreateContainer(p)).ToList();
                }
                ItunesPlaylist playlist = iPlaylists.FirstOrDefault(p => p.Id == aId);
                if (playlist == null)
                {
                    return null;
                }
                return Enumerable.Range(0, playlist.Tracks.Count).Select(i => (IBrowsableObject)CreateDatum(playlist, i)).ToList();
            }
        }

        public event EventHandler<EventArgs> ContentsChanged;

        private BrowsableContainer CreateContainer(ItunesPlaylist aPlaylist)
        {
            return new BrowsableContainer(kId + "/" + aPlaylist.Id, kId, iUpdateId, aPlaylist.Name, null, null, null);
        }

        private BrowsableDatum CreateDatum(ItunesPlaylist aPlaylist, int aIndex)
        {
            return new BrowsableDatum(kId + "/" + aPlaylist.Id + "#" + aIndex, kId + "/" + aPlaylist.Id, iUpdateId, aPlaylist.Tracks[aIndex]);
        }

        #endregion

        /// <summary>
        /// The first path segment is a track id; its file is served while it exists.
        /// </summary>
        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            string path = null;
            if (aPath.Any())
            {
                lock (iLock)
                {
                    iFiles.TryGetValue(aPath.First(), out path);
                }
            }
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            return new HttpResourceFile(ResourceLocatorAudio.GetAudioMimeType(GetCodec(path)), path);
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iDisposed = true;
            }
            iRefresh.Set();
            iThread.Join();
        }
    }
}
