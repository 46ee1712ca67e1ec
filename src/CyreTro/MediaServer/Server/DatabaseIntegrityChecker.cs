/*
 * Removes database records for folders that can no longer be reached from the top-level folders.
 * Every stored folder starts as invalid, and a recursive walk from the top moves each folder it
 * reaches into the valid set. The folders still invalid are deleted in one transaction. Then any
 * data whose folder tag holds a key outside the valid set is removed, with one transaction per
 * datum.
 */
using System.Linq;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class DatabaseIntegrityChecker
    {
        private readonly IDatabase iDatabase;
        private readonly ITagManager iTagManager;

        public DatabaseIntegrityChecker(IDatabase aDatabase, ITagManager aTagManager)
        {
            iDatabase = aDatabase;
            iTagManager = aTagManager;
        }

        public void AssertIntegrity()
        {
            var validFolders = new Dictionary<string, IFolder>();
            var invalidFolders = new Dictionary<string, IFolder>();

            foreach (var folder in iDatabase.AllFolders())
            {
                invalidFolders.Add(folder.Key, folder);
            }

            // A null parent starts the walk at the top-level folders; the null parent itself is
            // never added to the valid set.
            Prune(validFolders, invalidFolders, null);

            iDatabase.Modify(delegate(ITransaction transaction)
            {
                foreach (var folder in invalidFolders.Values)
                {
                    transaction.RemoveFolder(folder);
                }
            });

            {
                var allFoldersData = iDatabase.Evaluate(null, iTagManager.System.Folder);

                foreach (var datum in allFoldersData)
                {
                    // The first metadatum of each folder-tagged datum is taken as that folder's
                    // key.
                    var folderKey = datum.Metadata.First().Value;

                    if (!validFolders.ContainsKey(folderKey))
                    {
                        var folderSet = iDatabase.Where(null, iTagManager.System.Folder, folderKey);
                        iDatabase.Modify(transaction => transaction.Remove(folderSet));
                    }
                }
            }
        }

        private void Prune(Dictionary<string, IFolder> aValid, Dictionary<string, IFolder> aInvalid, IFolder aParent)
        {
            foreach (var folder in iDatabase.FindFolders(aParent))
            {
                Prune(aValid, aInvalid, folder);
            }

            if (aParent != null)
            {
                aValid.Add(aParent.Key, aParent);
                aInvalid.Remove(aParent.Key);
            }
        }
    }
}
