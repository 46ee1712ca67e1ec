using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Splits a folder's media by type: audio grouped into albums by album title, with the
    /// folder's images as candidate artwork; video and images each into one album. Playlists pass
    /// through.
    /// </summary>
    public class FolderAnalyser : IFolderAnalyser
    {
        private readonly ITagManager iTagManager;

        public FolderAnalyser(ITagManager aTagManager)
        {
            iTagManager = aTagManager;
        }

        public IAnalysedFolder Analyse(IFolderContents aContents)
        {
            List<IFolderItem> audio = OfType(aContents, "audio");
            List<IFolderItem> video = OfType(aContents, "video");
            List<IFolderItem> images = OfType(aContents, "image");

            var audioAlbums = audio
                .GroupBy(item => item.First().First(iTagManager.Audio.AlbumTitle).Value)
                .Select(group => (IAnalysedAudioAlbum)new AnalysedAlbumAudio(group.Key, group, images.Count > 0 ? images : EmbeddedArtwork(group), iTagManager))
                .ToList();

            var videoAlbums = new List<IAnalysedVideoAlbum>();
            if (video.Count > 0)
            {
                videoAlbums.Add(new AnalysedAlbumVideo(new IMetadatum[0], video.Select(item => (IAnalysedVideoItem)new AnalysedItemVideoInAlbum(item)).ToList(), null));
            }

            var imageAlbums = new List<IAnalysedImageAlbum>();
            if (images.Count > 0)
            {
                imageAlbums.Add(new AnalysedAlbumImage(new IMetadatum[0], images.Select(item => (IAnalysedImageItem)new AnalysedItemImage(item)).ToList(), null));
            }

            return new AnalysedFolder(audioAlbums, videoAlbums, imageAlbums, aContents.Playlists);
        }

        /// <summary>
        /// With no image in the folder, the first track with an embedded picture is the artwork.
        /// </summary>
        private IEnumerable<IFolderItem> EmbeddedArtwork(IEnumerable<IFolderItem> aTracks)
        {
            return aTracks.Where(item => item.First().Contains(iTagManager.Audio.AlbumArtworkFilename)).Take(1).ToList();
        }

        private List<IFolderItem> OfType(IFolderContents aContents, string aType)
        {
            return aContents.Media.Where(item => item.First().First(iTagManager.Audio["type"]).Value == aType).ToList();
        }
    }
}
