/*
 * Holds one playlist's tracks: an id array, reading by track id, inserting after an id within a
 * track limit, and deleting.
 */
namespace CyreTro.MediaServer.Server
{
    internal interface IPlaylistData
    {
        byte[] IdArray();
        string Read(uint aTrackId);
        uint Insert(uint aAfterId, string aMetadata, uint aMaxTracks);
        void Delete(uint aId);
        void DeleteAll();
    }
}
