/*
 * Base for the children of a browsable node, holding only the id fixed by a subclass constructor.
 */
namespace CyreTro.MediaServer.Server
{
    public class BrowsableNodeObject
    {
        private readonly string iId;

        protected BrowsableNodeObject(string aId)
        {
            iId = aId;
        }

        public string Id
        {
            get { return iId; }
        }
    }
}
