/*
 * Reports a folder's state as four flags: removable, present, scanning and removing.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IFolderStatus
    {
        bool Removable { get; }
        bool Present { get; }
        bool Scanning { get; }
        bool Removing { get; }
    }
}
