/*
 * Receives calls for a folder becoming present or absent, for its removal, and for the start and
 * end of a scan.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IFolderStatusHandler
    {
        void Present();
        void NotPresent();
        void Removing();
        void ScanBegin();
        void ScanEnd();
    }
}
