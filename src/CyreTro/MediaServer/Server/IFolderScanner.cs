/*
 * Turns a directory into its contents of media items and playlists.
 */
using System.IO;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderScanner
    {
        IFolderContents Scan(DirectoryInfo aDirectory);
    }
}
