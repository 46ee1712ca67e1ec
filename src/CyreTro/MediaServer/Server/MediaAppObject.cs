/*
 * Base for container children, links and items alike, holding only the id set at construction.
 */
namespace CyreTro.MediaServer.Server
{
    class MediaAppObject
    {
        private readonly string iId;

        public MediaAppObject(string aId)
        {
            iId = aId;
        }

        public string Id
        {
            get { return iId; }
        }
    }
}
