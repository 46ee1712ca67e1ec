/*
 * A view that owns a container and is updated from a tile and its previous value.
 */
using CyreTro.Os.App;

namespace peldevio.co.uk
{
    internal interface ITileView
    {
        IContainerControl Container { get; }
        void Update(Tile aTile, Tile aPrevious);
    }
}
