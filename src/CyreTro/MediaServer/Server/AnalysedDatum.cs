/*
 * Holds an ordered list of metadata for an analysed entry; subclasses fill it through a
 * constructor or Add, and other code can only enumerate it.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public class AnalysedDatum
    {
        private List<IMetadatum> iMetadata;

        protected AnalysedDatum()
        {
            iMetadata = new List<IMetadatum>();
        }

        protected AnalysedDatum(IEnumerable<IMetadatum> aMetadata)
        {
            // Copies the given sequence, so later changes to the caller's collection don't reach
            // this list.
            iMetadata = new List<IMetadatum>(aMetadata);
        }

        public IEnumerable<IMetadatum> Metadata
        {
            get
            {
                return iMetadata;
            }
        }

        protected void Add(IMetadatum aMetadatum)
        {
            iMetadata.Add(aMetadatum);
        }
    }
}
