namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// A child of a node that is itself a node; Id is the node id to look up.
    /// </summary>
    public interface IBrowsableNodeContainer : IBrowsableNodeObject
    {
    }
}
