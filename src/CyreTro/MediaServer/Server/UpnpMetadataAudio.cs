using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The audio fields DidlWriter writes, picked from an item's metadata by tag name. A missing
    /// tag gives null, and a missing or unparsable number gives 0.
    /// </summary>
    internal class UpnpMetadataAudio
    {
        private const string kAlbumArtworkFilename = "album.artworkfilename";

        private readonly List<IMetadatum> iMetadata;

        public UpnpMetadataAudio(IEnumerable<IMetadatum> aMetadata)
        {
            iMetadata = aMetadata.ToList();
        }

        private string Value(string aName)
        {
            IMetadatum metadatum = iMetadata.FirstOrDefault(m => m.Tag.Name == aName);
            return metadatum == null ? null : metadatum.Value;
        }

        private uint Number(string aName)
        {
            uint value;
            return uint.TryParse(Value(aName), out value) ? value : 0;
        }

        public string Title { get { return Value("title"); } }
        public string Artist { get { return Value("artist"); } }
        public string Composer { get { return Value("composer"); } }
        public string AlbumArtist { get { return Value("album.artist"); } }
        public string AlbumTitle { get { return Value("album.title"); } }
        public string Year { get { return Value("year"); } }
        public IEnumerable<string> GenreList { get { return iMetadata.Where(m => m.Tag.Name == "genre").Select(m => m.Value).ToList(); } }
        public uint Track { get { return Number("track"); } }
        public uint Channels { get { return Number("channels"); } }
        /// <summary>
        /// Bits per second.
        /// </summary>
        public uint BitRate { get { return Number("bitrate"); } }
        /// <summary>
        /// Seconds.
        /// </summary>
        public uint Duration { get { return Number("duration"); } }
        public string Uri { get { return Value("uri"); } }
        public string Hash { get { return Value("hash"); } }
        public string Codec { get { return Value("codec"); } }
        public string Album { get { return Value("album"); } }
        public string Artwork { get { return Value("artwork"); } }

        /// <summary>
        /// Library tracks carry only a hash, which DidlWriter turns into an /audio/ link.
        /// </summary>
        public bool HasUri { get { return Uri != null || Hash != null; } }

        /// <summary>
        /// An album gives an /artwork/ link only when it has an artwork file.
        /// </summary>
        public bool HasArtwork { get { return Artwork != null || (Album != null && Value(kAlbumArtworkFilename) != null); } }
    }
}
