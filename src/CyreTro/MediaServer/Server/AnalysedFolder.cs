/*
 * Holds the albums and playlists found in one folder, split by media type, and derives each flat
 * item list from its albums. The constructor stores the four sequences as given, and each album
 * getter returns its sequence unchanged. The item getters flatten with SelectMany, so the result
 * is built lazily on every enumeration and reflects the albums' Items at that time.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// What analysis made of one folder. The item sequences are those of the albums.
    /// </summary>
    public class AnalysedFolder : IAnalysedFolder
    {
        private readonly IEnumerable<IAnalysedAudioAlbum> iAudioAlbums;
        private readonly IEnumerable<IAnalysedVideoAlbum> iVideoAlbums;
        private readonly IEnumerable<IAnalysedImageAlbum> iImageAlbums;
        private readonly IEnumerable<IFolderPlaylist> iPlaylists;

        public AnalysedFolder(IEnumerable<IAnalysedAudioAlbum> aAudioAlbums, IEnumerable<IAnalysedVideoAlbum> aVideoAlbums, IEnumerable<IAnalysedImageAlbum> aImageAlbums, IEnumerable<IFolderPlaylist> aPlaylists)
        {
            iAudioAlbums = aAudioAlbums;
            iVideoAlbums = aVideoAlbums;
            iImageAlbums = aImageAlbums;
            iPlaylists = aPlaylists;
        }

        public IEnumerable<IAnalysedAudioAlbum> AudioAlbums
        {
            get { return iAudioAlbums; }
        }

        public IEnumerable<IAnalysedAudioItem> AudioItems
        {
            // Items come out album by album: in album order, then in each album's own item order.
            // An empty album sequence gives an empty item sequence.
            get { return iAudioAlbums.SelectMany(album => album.Items); }
        }

        public IEnumerable<IAnalysedVideoAlbum> VideoAlbums
        {
            get { return iVideoAlbums; }
        }

        public IEnumerable<IAnalysedVideoItem> VideoItems
        {
            get { return iVideoAlbums.SelectMany(album => album.Items); }
        }

        public IEnumerable<IAnalysedImageAlbum> ImageAlbums
        {
            get { return iImageAlbums; }
        }

        public IEnumerable<IAnalysedImageItem> ImageItems
        {
            get { return iImageAlbums.SelectMany(album => album.Items); }
        }

        public IEnumerable<IFolderPlaylist> Playlists
        {
            get { return iPlaylists; }
        }
    }
}
