/*
 * A fixed tag and value pair of an item, such as "a.title". MediaAppContainer builds these from
 * stylesheet output or from serialised text.
 */
namespace CyreTro.MediaServer.Server
{
    class MediaAppMetadatum : IMediaAppMetadatum
    {
        private readonly string iTag;
        private readonly string iValue;

        public MediaAppMetadatum(string aTag, string aValue)
        {
            iTag = aTag;
            iValue = aValue;
        }

        public string Tag
        {
            get { return iTag; }
        }

        public string Value
        {
            get { return iValue; }
        }
    }
}
