/*
 * Four flags are fixed by the constructor in the order removable, present, scanning, removing, and
 * the getters only read them, so an instance never changes once built. The constructor does not
 * check how the flags combine, so any mix of them may be set together.
 */
namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// An immutable snapshot of a music folder's flags; each change publishes a new one.
    /// </summary>
    public class FolderStatus : IFolderStatus
    {
        private readonly bool iRemovable;
        private readonly bool iPresent;
        private readonly bool iScanning;
        private readonly bool iRemoving;

        public FolderStatus(bool aRemovable, bool aPresent, bool aScanning, bool aRemoving)
        {
            iRemovable = aRemovable;
            iPresent = aPresent;
            iScanning = aScanning;
            iRemoving = aRemoving;
        }

        public bool Removable
        {
            get { return iRemovable; }
        }

        public bool Present
        {
            get { return iPresent; }
        }

        public bool Scanning
        {
            get { return iScanning; }
        }

        public bool Removing
        {
            get { return iRemoving; }
        }
    }
}
