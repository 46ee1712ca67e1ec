/*
 * A leaf child of a browsable node: an id plus the metadata sequence given at construction, which
 * Metadata returns as is.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public class BrowsableNodeDatum : BrowsableNodeObject, IBrowsableNodeDatum
    {
        IEnumerable<IMetadatum> iMetadata;

        public BrowsableNodeDatum(string aId, IEnumerable<IMetadatum> aMetadata)
            : base(aId)
        {
            iMetadata = aMetadata;
        }

        public IEnumerable<IMetadatum> Metadata
        {
            get { return iMetadata; }
        }
    }
}
