/*
 * Links folder scanning to database updates. For an added or modified folder it runs the analyser
 * on the scanned contents and passes the result, with the same mutator, to the analysed-folder
 * handler. Removals need no analysis and go straight through.
 */
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class FolderScannedHandler : IFolderScannedHandler
    {
        private readonly IFolderAnalyser iAnalyser;
        private readonly IFolderAnalysedHandler iAnalysedHandler;

        public FolderScannedHandler(IFolderAnalyser aAnalyser, IFolderAnalysedHandler aAnalysedHandler)
        {
            iAnalyser = aAnalyser;
            iAnalysedHandler = aAnalysedHandler;
        }

        public void AddFolder(IDatabaseMutator aMutator, IAddedFolder aAddedFolder, IFolderContents aContents)
        {
            // Analysis finishes before the handler opens its transaction, so the transaction only
            // covers storing the result.
            var analysed = iAnalyser.Analyse(aContents);

            iAnalysedHandler.AddFolder(aMutator, aAddedFolder, analysed);
        }

        public void UpdateFolder(IDatabaseMutator aMutator, IModifiedFolder aModifiedFolder, IFolderContents aContents)
        {
            var analysed = iAnalyser.Analyse(aContents);

            iAnalysedHandler.UpdateFolder(aMutator, aModifiedFolder, analysed);
        }

        public void RemoveFolder(IDatabaseMutator aMutator, IRemovedFolder aRemovedFolder)
        {
            iAnalysedHandler.RemoveFolder(aMutator, aRemovedFolder);
        }

        public void RemoveTree(IDatabaseMutator aMutator, IFolder aRoot)
        {
            iAnalysedHandler.RemoveTree(aMutator, aRoot);
        }
    }
}
