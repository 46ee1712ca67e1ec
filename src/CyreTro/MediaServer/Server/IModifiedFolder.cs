/*
 * Describes a changed folder by its directory, its own and root folder records, and updates the
 * folder database inside a given transaction.
 */
using System.IO;

using CyreTro.MediaServer.Database;

namespace CyreTro.MediaServer.Server
{
    public interface IModifiedFolder
    {
        DirectoryInfo DirectoryInfo { get; }
        IFolder Self { get; }
        IFolder Root { get; }
        void UpdateFolderDatabase(ITransaction aTransaction);
    }
}
