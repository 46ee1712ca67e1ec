/*
 * Takes the same four calls as the folder database handler, but AddFolder and UpdateFolder also
 * receive the scanned folder contents, while RemoveFolder and RemoveTree do not.
 */
using CyreTro.MediaServer.Database;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderScannedHandler
    {
        void AddFolder(IDatabaseMutator aMutator, IAddedFolder aAddedFolder, IFolderContents aContents);
        void UpdateFolder(IDatabaseMutator aMutator, IModifiedFolder aModifiedFolder, IFolderContents aContents);
        void RemoveFolder(IDatabaseMutator aMutator, IRemovedFolder aRemovedFolder);
        void RemoveTree(IDatabaseMutator aMutator, IFolder aRoot);
    }
}
