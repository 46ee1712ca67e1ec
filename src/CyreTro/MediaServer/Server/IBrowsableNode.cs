/*
 * Contracts for the browse tree. Nodes carry display fields and children, and adapters turn a node
 * into browsable objects for metadata and child queries. Handlers resolve ids into adapters, and a
 * manager changes the tree only inside transactions it hands out.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public interface IBrowsableNode
    {
        string Id { get; }
        /// <summary>
        /// A root node may return its own Id here, as BrowsableNodeHome does.
        /// </summary>
        string ParentId { get; }
        string Name { get; }
        string Artist { get; }
        string Description { get; }
        string Artwork { get; }
        IEnumerable<IBrowsableNodeObject> Children { get; }
    }

    public interface IBrowsableNodeAdapter
    {
        IBrowsableNode Node { get; }
        IBrowsableObject MetadataLocked();
        IBrowsableObject DatumMetadataLocked(string aId);
        IEnumerable<IBrowsableObject> ChildrenLocked();
        void UpdateLocked();
    }

    /// <summary>
    /// Data entries share the bare identity of IBrowsableNodeObject and add metadata, so a Children
    /// sequence can hold data alongside other node objects.
    /// </summary>
    public interface IBrowsableNodeDatum : IBrowsableNodeObject
    {
        IEnumerable<IMetadatum> Metadata { get; }
    }

    public interface IBrowsableNodeHandler
    {
        string CreateFullId(string aId);
        IBrowsableNodeAdapter FindLocked(string aId);
    }

    public interface IBrowsableNodeManager
    {
        /// <summary>
        /// Each Add, Remove, Update and RemoveTree call takes a transaction from here.
        /// MediaAppManager wraps the transaction in using, so a remove and re-add of the same id
        /// form one unit.
        /// </summary>
        IAtomic CreateTransaction();
        void Add(IAtomic aTransaction, IBrowsableNode aNode);
        void Add(IAtomic aTransaction, IEnumerable<IBrowsableNode> aNodes);
        void Remove(IAtomic aTransaction, string aId);
        void Update(IAtomic aTransaction, string aId);
        void RemoveTree(IAtomic aTransaction, string aId);
    }

    public interface IBrowsableNodeObject
    {
        string Id { get; }
    }
}
