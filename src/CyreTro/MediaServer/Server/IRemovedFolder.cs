/*
 * Describes a removed folder by its own and root records, and updates the folder database inside a
 * given transaction.
 */
using CyreTro.MediaServer.Database;

namespace CyreTro.MediaServer.Server
{
    public interface IRemovedFolder
    {
        IFolder Self { get; }
        IFolder Root { get; }
        void UpdateFolderDatabase(ITransaction aTransaction);
    }
}
