/*
 * Groups a scanned folder's media items and playlists as two enumerable sequences.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderContents
    {
        IEnumerable<IFolderItem> Media { get; }
        IEnumerable<IFolderPlaylist> Playlists { get; }
    }
}
