using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer
{
    public interface IMetadatum
    {
        ITag Tag { get; }
        /// <summary>
        /// May be null.
        /// </summary>
        string Value { get; }
    }

    /// <summary>
    /// One tag value. Equal when tag and value are equal; the text form is the value.
    /// </summary>
    public class Metadatum : IMetadatum
    {
        private readonly ITag iTag;
        private readonly string iValue;

        public Metadatum(ITag aTag, string aValue)
        {
            iTag = aTag;
            iValue = aValue;
        }

        public ITag Tag
        {
            get { return iTag; }
        }

        public string Value
        {
            get { return iValue; }
        }

        public override bool Equals(object aObject)
        {
            var metadatum = aObject as Metadatum;
            return metadatum != null && metadatum.iTag == iTag && metadatum.iValue == iValue;
        }

        public override int GetHashCode()
        {
            return (iTag == null ? 0 : iTag.GetHashCode()) ^ (iValue == null ? 0 : iValue.GetHashCode());
        }

        public override string ToString()
        {
            return iValue;
        }
    }

    /// <summary>
    /// The metadata of one item, in the order they were added.
    /// </summary>
    public interface IDatum
    {
        IEnumerable<IMetadatum> Metadata { get; }
    }

    public class Datum : IDatum
    {
        private readonly List<IMetadatum> iMetadata = new List<IMetadatum>();

        /// <summary>
        /// Nothing reads the realm back, so it is not kept.
        /// </summary>
        public Datum(TagRealm aRealm)
        {
        }

        public IEnumerable<IMetadatum> Metadata
        {
            get { return iMetadata; }
        }

        public void Add(IMetadatum aMetadatum)
        {
            iMetadata.Add(aMetadatum);
        }
    }

    public static class DatumExtensions
    {
        /// <summary>
        /// The first metadatum of the tag, or null.
        /// </summary>
        public static IMetadatum First(this IDatum aDatum, ITag aTag)
        {
            return aDatum.Metadata.FirstOrDefault(m => m.Tag == aTag);
        }

        public static IEnumerable<string> All(this IDatum aDatum, ITag aTag)
        {
            return aDatum.Metadata.Where(m => m.Tag == aTag).Select(m => m.Value);
        }

        public static bool Contains(this IDatum aDatum, ITag aTag)
        {
            return aDatum.Metadata.Any(m => m.Tag == aTag);
        }
    }
}
