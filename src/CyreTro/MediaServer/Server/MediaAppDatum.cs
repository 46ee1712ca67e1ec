/*
 * An item of a media app container: the id from MediaAppObject plus metadata appended in order
 * through Add, kept in a list that Metadata returns directly.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    class MediaAppDatum : MediaAppObject, IMediaAppDatum
    {
        private readonly List<IMediaAppMetadatum> iMetadata;

        public MediaAppDatum(string aId)
            : base(aId)
        {
            iMetadata = new List<IMediaAppMetadatum>();
        }

        public void Add(IMediaAppMetadatum aMetadatum)
        {
            iMetadata.Add(aMetadatum);
        }

        public IEnumerable<IMediaAppMetadatum> Metadata
        {
            get { return iMetadata; }
        }
    }
}
