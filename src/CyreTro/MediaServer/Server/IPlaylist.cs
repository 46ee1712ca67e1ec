/*
 * One stored playlist, with a read-only id and filename and an editable name, description and
 * image id.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IPlaylist
    {
        uint Id { get; }
        string Filename { get; }
        string Name { get; set; }
        string Description { get; set; }
        uint ImageId { get; set; }
    }
}
