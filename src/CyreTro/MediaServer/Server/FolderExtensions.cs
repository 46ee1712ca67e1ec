/*
 * Small helpers used while reading folders: building paths for items and playlists, and getting
 * the first datum of a folder item.
 */
using System.IO;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public static class FolderExtensions
    {
        /// <summary>
        /// The item's name joined to the folder it was found in.
        /// </summary>
        public static string FullName(this IAnalysedItem aItem, DirectoryInfo aDirectory)
        {
            return Path.Combine(aDirectory.FullName, aItem.Name);
        }

        public static string FullName(this IFolderPlaylist aPlaylist, DirectoryInfo aDirectory)
        {
            return Path.Combine(aDirectory.FullName, aPlaylist.Name);
        }

        public static IDatum First(this IFolderItem aItem)
        {
            // Enumerable.First throws if the item has no data.
            return aItem.Data.First();
        }
    }
}
