/*
 * Receives changes to a string-keyed unordered collection: initial entries, additions, updates
 * carrying the previous value, and removals.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IUnorderedListHandler<T>
    {
        void Initialise(string aId, T aValue);
        void Add(string aId, T aValue);
        void Update(string aId, T aValue, T aPrevious);
        void Remove(string aId, T aValue);
    }
}
