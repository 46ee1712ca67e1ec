/*
 * Pairs an integer jukebox code with its album container metadata and its tracks.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server.Jukebox
{
    public interface IJukeboxAlbum
    {
        int JukeboxCode { get; }
        IBrowsableContainer AlbumMetadata { get; }
        IEnumerable<IBrowsableDatum> Tracks { get; }
    }
}
