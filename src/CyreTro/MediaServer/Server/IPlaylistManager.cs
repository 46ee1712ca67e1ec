/*
 * Manages a set of playlists and the tracks in each, and exposes MaxPlaylists and MaxTracks
 * values. Playlists and tracks are addressed by uint ids, and inserts are placed after a given id.
 * The calls that change a playlist or its tracks return an IPlaylist, and Insert also hands back
 * the new track id through its out parameter. Token gives a uint that callers can later pass to
 * TokenChanged.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public interface IPlaylistManager
    {
        string Name { get; set; }
        uint MaxPlaylists { get; }
        uint MaxTracks { get; }
        uint Token { get; }
        bool TokenChanged(uint aToken);
        void SetListener(IPlaylistManagerListener aListener);
        string ImagesXml();
        string Metadata();
        byte[] IdArray(uint aId);
        byte[] PlaylistIdArray { get; }
        byte[] PlaylistTokenArray { get; }
        string Read(uint aId, uint aTrackId);
        string ReadList(uint aId, IList<uint> aIdList);
        IPlaylist PlaylistRead(uint aId);
        string PlaylistReadList(IList<uint> aIdList);
        IPlaylist PlaylistSetName(uint aId, string aName);
        IPlaylist PlaylistSetDescription(uint aId, string aDescription);
        IPlaylist PlaylistSetImageId(uint aId, uint aImageId);
        IPlaylist PlaylistInsert(uint aAfterId, string aName, string aDescription, uint aImageId);
        IPlaylist PlaylistDelete(uint aId);
        IPlaylist PlaylistMove(uint aId, uint aAfterId);
        IPlaylist Insert(uint aId, uint aAfterId, string aMetadata, out uint aTrackId);
        IPlaylist Delete(uint aId, uint aTrackId);
        IPlaylist DeleteAll(uint aId);
        void SetHttpServerEndpoint(string aValue);
    }

    /// <summary>
    /// Callback set through SetListener, with one parameterless notification each for images,
    /// metadata, the playlist set and a single playlist.
    /// </summary>
    public interface IPlaylistManagerListener
    {
        void ImagesChanged();
        void MetadataChanged();
        void PlaylistsChanged();
        void PlaylistChanged();
    }
}
