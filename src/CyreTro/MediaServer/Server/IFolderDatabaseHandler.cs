/*
 * Applies folder additions, modifications, single removals and removal of a whole tree below a
 * root, each through the database mutator passed with the call.
 */
using CyreTro.MediaServer.Database;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderDatabaseHandler
    {
        void AddFolder(IDatabaseMutator aMutator, IAddedFolder aAddedFolder);
        void UpdateFolder(IDatabaseMutator aMutator, IModifiedFolder aModifiedFolder);
        void RemoveFolder(IDatabaseMutator aMutator, IRemovedFolder aRemovedFolder);
        void RemoveTree(IDatabaseMutator aMutator, IFolder aRoot);
    }
}
