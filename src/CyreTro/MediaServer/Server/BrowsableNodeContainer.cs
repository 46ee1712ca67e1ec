/*
 * Marks a child of a browsable node as a sub-container, known only by its node id.
 */
namespace CyreTro.MediaServer.Server
{
    public class BrowsableNodeContainer : BrowsableNodeObject, IBrowsableNodeContainer
    {
        public BrowsableNodeContainer(string aId)
            : base(aId)
        { }
    }
}
