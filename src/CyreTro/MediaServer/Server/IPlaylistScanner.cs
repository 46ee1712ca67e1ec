/*
 * Reads one playlist file into its sequence of playlist items.
 */
using System.Collections.Generic;
using System.IO;

namespace CyreTro.MediaServer.Server
{
    public interface IPlaylistScanner
    {
        IEnumerable<IPlaylistItem> Scan(FileInfo aFile);
    }
}
