/*
 * Builds the metadata for one audio file inside an album. The optional disc entry is added first,
 * then aTracks, then only the whitelisted tags from the folder item's first datum. Any other tag
 * on the file is dropped here.
 */
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class AnalysedItemAudioInAlbum : AnalysedItem, IAnalysedAudioItem
    {
        public AnalysedItemAudioInAlbum(IFolderItem aFolderItem, IMetadatum aTracks, IMetadatum aDisc) : base(aFolderItem.Name)
        {
            if (aDisc != null)
            {
                Add(aDisc);
            }

            Add(aTracks);

            // Add all metadatums to item that aren't part of the album-wide metadata
            FilterAudioMetadata(aFolderItem.First());
        }

        private void FilterAudioMetadata(IDatum aDatum)
        {
            foreach (var metadatum in aDatum.Metadata)
            {
                // Matches the exact, case-sensitive tag name; an unlisted tag, such as album,
                // falls through the switch and is skipped.
                switch (metadatum.Tag.Name)
                {
                case "type":
                case "artist":
                case "bitdepth":
                case "bitrate":
                case "bpm":
                case "channels":
                case "codec":
                case "composer":
                case "conductor":
                case "duration":
                case "genre":
                case "grouping":
                case "title":
                case "samplerate":
                case "track":
                case "year":
                case "weight":
                    Add(metadatum);

                    break;
                }
            }
        }
    }
}
