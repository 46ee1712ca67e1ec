/*
 * Scan walks one directory's files once, offering each file first to the M3U playlist scanner and
 * then to the tag-based media scanner. The first scanner to return a non-null result claims the
 * file, and a file neither scanner accepts is left out. The results are packed into a
 * FolderContents, whose FolderItem and FolderPlaylist entries pair each file's bare name with what
 * its scanner returned. The holder classes keep the references they are given without copying
 * them.
 */
using System.Collections.Generic;
using System.IO;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Reads the files of one folder, not its subfolders: .m3u files become playlists, files the
    /// media scanner can read become items.
    /// </summary>
    public class FolderScanner : IFolderScanner
    {
        private readonly IMediaScanner iMediaScanner;
        private readonly IPlaylistScanner iPlaylistScanner;

        /// <summary>
        /// Both scanners are built here, and only the media scanner receives the tag manager.
        /// </summary>
        public FolderScanner(ITagManager aTagManager)
        {
            iMediaScanner = new MediaScannerTagLib(aTagManager);
            iPlaylistScanner = new PlaylistScannerM3u();
        }

        public IFolderContents Scan(DirectoryInfo aDirectory)
        {
            var media = new List<IFolderItem>();
            var playlists = new List<IFolderPlaylist>();

            // GetFiles lists only the top-level files, and the items and playlists come out in
            // whatever order it returns them.
            foreach (FileInfo file in aDirectory.GetFiles())
            {
                // The playlist scanner gives null for anything but a .m3u file with entries.
                IEnumerable<IPlaylistItem> entries = iPlaylistScanner.Scan(file);
                if (entries != null)
                {
                    playlists.Add(new FolderPlaylist(file.Name, entries));
                    // Skipping the media scan here means a file read as a playlist never also
                    // becomes an item, so no file appears in both lists.
                    continue;
                }

                // A null result means the media scanner cannot read the file, and the file is then
                // skipped without any error.
                IEnumerable<IDatum> data = iMediaScanner.Scan(file);
                if (data != null)
                {
                    media.Add(new FolderItem(file.Name, data));
                }
            }

            return new FolderContents(media, playlists);
        }
    }

    public class FolderContents : IFolderContents
    {
        private readonly IEnumerable<IFolderItem> iMedia;
        private readonly IEnumerable<IFolderPlaylist> iPlaylists;

        public FolderContents(IEnumerable<IFolderItem> aMedia, IEnumerable<IFolderPlaylist> aPlaylists)
        {
            iMedia = aMedia;
            iPlaylists = aPlaylists;
        }

        public IEnumerable<IFolderItem> Media
        {
            get { return iMedia; }
        }

        public IEnumerable<IFolderPlaylist> Playlists
        {
            get { return iPlaylists; }
        }
    }

    public class FolderItem : IFolderItem
    {
        private readonly string iName;
        private readonly IEnumerable<IDatum> iData;

        public FolderItem(string aName, IEnumerable<IDatum> aData)
        {
            iName = aName;
            iData = aData;
        }

        public string Name
        {
            get { return iName; }
        }

        public IEnumerable<IDatum> Data
        {
            get { return iData; }
        }
    }

    public class FolderPlaylist : IFolderPlaylist
    {
        private readonly string iName;
        private readonly IEnumerable<IPlaylistItem> iData;

        public FolderPlaylist(string aName, IEnumerable<IPlaylistItem> aData)
        {
            iName = aName;
            iData = aData;
        }

        public string Name
        {
            get { return iName; }
        }

        public IEnumerable<IPlaylistItem> Data
        {
            get { return iData; }
        }
    }
}
