/*
 * Sits between the folder walk and a scanned-content handler. For added and modified folders, it
 * reads the directory with the scanner and passes the folder and the scan result on, with the same
 * mutator. Removals of a single folder or a whole tree are forwarded without scanning.
 */
namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Scans an added or modified folder and hands its contents on; removals pass straight through.
    /// </summary>
    public class FolderDatabaseHandler : IFolderDatabaseHandler
    {
        private readonly IFolderScanner iScanner;
        private readonly IFolderScannedHandler iScannedHandler;

        public FolderDatabaseHandler(IFolderScanner aScanner, IFolderScannedHandler aScannedHandler)
        {
            iScanner = aScanner;
            iScannedHandler = aScannedHandler;
        }

        public void AddFolder(IDatabaseMutator aMutator, IAddedFolder aAddedFolder)
        {
            // The scan runs on the caller's thread before the handler is called, so the handler
            // only ever sees a finished scan result.
            iScannedHandler.AddFolder(aMutator, aAddedFolder, iScanner.Scan(aAddedFolder.DirectoryInfo));
        }

        public void UpdateFolder(IDatabaseMutator aMutator, IModifiedFolder aModifiedFolder)
        {
            iScannedHandler.UpdateFolder(aMutator, aModifiedFolder, iScanner.Scan(aModifiedFolder.DirectoryInfo));
        }

        public void RemoveFolder(IDatabaseMutator aMutator, IRemovedFolder aRemovedFolder)
        {
            iScannedHandler.RemoveFolder(aMutator, aRemovedFolder);
        }

        public void RemoveTree(IDatabaseMutator aMutator, IFolder aRoot)
        {
            iScannedHandler.RemoveTree(aMutator, aRoot);
        }
    }
}
