/*
 * Wraps one image file as an analysed item holding all its metadata, and defines an image album
 * that just stores the metadata, items and artwork it is given.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class AnalysedItemImage : AnalysedItem, IAnalysedImageItem
    {
        public AnalysedItemImage(IFolderItem aFolderItem) : base(aFolderItem.Name)
        {
            IDatum datum = aFolderItem.First();
            Analyse(datum);
        }

        /// <summary>
        /// Copies every metadatum of the item's first datum unchanged, with nothing filtered or
        /// renamed.
        /// </summary>
        private void Analyse(IDatum aDatum)
        {
            foreach (IMetadatum metadatum in aDatum.Metadata)
            {
                Add(metadatum);
            }
        }
    }

    public class AnalysedAlbumImage : AnalysedDatum, IAnalysedImageAlbum
    {
        private IEnumerable<IAnalysedImageItem> iItems;
        private IAnalysedImageItem iArtwork;

        /// <summary>
        /// Stores the given sequences by reference, so Items returns exactly the sequence passed in
        /// and may be null if null was passed.
        /// </summary>
        public AnalysedAlbumImage(IEnumerable<IMetadatum> aMetadata, IEnumerable<IAnalysedImageItem> aItems, IAnalysedImageItem aArtwork) : base(aMetadata)
        {
            iItems = aItems;
            iArtwork = aArtwork;
        }

        // IAnalysedAlbum

        public IEnumerable<IAnalysedImageItem> Items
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
