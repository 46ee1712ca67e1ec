/*
 * Describes one playlist found in a folder by its name and its playlist items.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderPlaylist
    {
        string Name { get; }
        IEnumerable<IPlaylistItem> Data { get; }
    }
}
