/*
 * Holds a folder's database key, name, removable flag and hash, and exposes them through IFolder,
 * with Key given as the decimal string of the numeric key. The static helpers take an IFolder,
 * cast it back to this class to read its numeric key or to replace its hash.
 */
using System;

using CyreTro.MediaServer.Server;

namespace CyreTro.MediaServer.Database.SQLite
{
    internal class Folder : IFolder
    {
        private long iKey;
        private string iName;
        private bool iRemovable;
        private string iHash;

        public Folder(long aKey, string aName, bool aRemovable, string aHash)
        {
            iKey = aKey;
            iName = aName;
            iRemovable = aRemovable;
            iHash = aHash;
        }

        /// <summary>
        /// Builds a folder whose hash is the empty string.
        /// </summary>
        public Folder(long aKey, string aName, bool aRemovable)
            : this(aKey, aName, aRemovable, String.Empty)
        {
        }

        /// <summary>
        /// The argument must be a Folder: the as-cast yields null for any other IFolder, and
        /// reading the key then throws NullReferenceException.
        /// </summary>
        public static long GetFolderKey(IFolder aFolder)
        {
            Folder folder = aFolder as Folder;
            return folder.iKey;
        }

        /// <summary>
        /// A null parent gives key 0 instead of a folder key.
        /// </summary>
        public static long GetParentKey(IFolder aParent)
        {
            if (aParent != null)
            {
                Folder parent = aParent as Folder;
                return parent.iKey;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Changes the hash in place, so the same folder object reports the new value through Hash.
        /// </summary>
        public static void UpdateHash(IFolder aFolder, string aHash)
        {
            Folder folder = aFolder as Folder;
            folder.iHash = aHash;
        }

        #region IFolder Members

        public string Key
        {
            get { return iKey.ToString(); }
        }

        public string Name
        {
            get { return iName; }
        }

        public bool Removable
        {
            get { return iRemovable; }
        }

        public string Hash
        {
            get { return iHash; }
        }

        #endregion
    }
}
