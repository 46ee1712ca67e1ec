using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.MediaServer
{
    public interface IQueryHandler
    {
        IEnumerable<IDatum> Query(IRequest aRequest);
    }

    /// <summary>
    /// An ordered list of named browse children, changed on the watchable thread.
    /// </summary>
    public interface IBrowseTree
    {
        IWatchableOrdered<IBrowseChild> BrowseTree { get; }
        /// <summary>
        /// Returns false when the map does not parse.
        /// </summary>
        bool AddBrowseChild(string aName, string aMap);
        bool MoveBrowseChild(uint aFrom, uint aTo);
        bool RemoveBrowseChild(uint aIndex);
        void ClearBrowseTree();
    }

    public interface IBrowseChild
    {
        string Name { get; }
        IBrowseMap Map { get; }
        IBrowseNode CreateBrowseNode(IEnumerable<string> aLocation);
    }

    /// <summary>
    /// A parsed map such as "audio where genre = Classical by composer then sort title".
    /// </summary>
    public interface IBrowseMap
    {
        IEnumerable<IBrowseStep> BrowseSteps { get; }
        string Serialise();
    }

    /// <summary>
    /// One "by" level of a map: the tag whose distinct values are listed.
    /// </summary>
    public interface IBrowseStep
    {
        ITag Tag { get; }
    }

    /// <summary>
    /// A map and a location of chosen values, one per step taken.
    /// </summary>
    public interface IBrowseNode
    {
        IEnumerable<string> Location { get; }
        IRequest CreateRequest();
        /// <summary>
        /// The tag listed at this node, or null at a leaf.
        /// </summary>
        ITag ListTag();
        /// <summary>
        /// Null at the top of the map.
        /// </summary>
        IBrowseNode Up();
        IBrowseNode Down(string aValue);
        string Serialise();
    }
}
