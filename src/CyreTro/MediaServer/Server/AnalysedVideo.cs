/*
 * Wraps one video file as an analysed item with all its metadata, and defines a video album that
 * stores the metadata, items and image artwork it is given.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class AnalysedItemVideoInAlbum : AnalysedItem, IAnalysedVideoItem
    {
        public AnalysedItemVideoInAlbum(IFolderItem aFolderItem) : base(aFolderItem.Name)
        {
            IDatum datum = aFolderItem.First();
            FilterVideoMetadata(datum);
        }

        /// <summary>
        /// Adds every metadatum of the item's first datum as it stands; none is dropped.
        /// </summary>
        private void FilterVideoMetadata(IDatum aDatum)
        {
            foreach (IMetadatum metadatum in aDatum.Metadata)
            {
                Add(metadatum);
            }
        }
    }

    public class AnalysedAlbumVideo : AnalysedDatum, IAnalysedVideoAlbum
    {
        private IEnumerable<IAnalysedVideoItem> iItems;
        private IAnalysedImageItem iArtwork;

        /// <summary>
        /// Keeps the given sequences by reference without copying, so Items and Artwork return
        /// exactly what was passed in, null included.
        /// </summary>
        public AnalysedAlbumVideo(IEnumerable<IMetadatum> aMetadata, IEnumerable<IAnalysedVideoItem> aItems, IAnalysedImageItem aArtwork) : base(aMetadata)
        {
            iItems = aItems;
            iArtwork = aArtwork;
        }

        // IAnalysedAlbum

        public IEnumerable<IAnalysedVideoItem> Items
        {
            get
            {
                return iItems;
            }
        }

        public IAnalysedImageItem Artwork
        {
            get
            {
                return iArtwork;
            }
        }
    }
}
