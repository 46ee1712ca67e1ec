/*
 * Resolves an integer jukebox code to an album's browsable data, or lists all albums.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server.Jukebox
{
    public interface IJukeboxCodeLookup
    {
        IEnumerable<IBrowsableDatum> GetAlbumFromCode(int aCode);
        IEnumerable<IJukeboxAlbum> GetAllAlbums();
    }
}
