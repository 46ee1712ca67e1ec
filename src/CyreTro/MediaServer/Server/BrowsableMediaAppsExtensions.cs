/*
 * Extension methods that find an entry by exact name directly under a git tree and return it as a
 * blob or as a subtree, logging under "git" when no entry has that name.
 */
using CyreTro.Git;

namespace CyreTro.MediaServer.Server
{
    public static class BrowsableMediaAppsExtensions
    {
        public static IBlob GetBlob(this ITree aTree, string aName)
        {
            foreach (ITreeEntry treeEntry in aTree.Items)
            {
                if (treeEntry.Name == aName)
                {
                    // The first entry with a matching name wins. If that entry is of the other
                    // kind, the cast gives null and nothing is logged.
                    return treeEntry.Item as IBlob;
                }
            }

            Log.Write("git", aName + " not found");
            return null;
        }

        /// <summary>
        /// This works like GetBlob, but it casts the match to ITree, so a blob with that name gives
        /// null.
        /// </summary>
        public static ITree GetFolder(this ITree aTree, string aName)
        {
            foreach (ITreeEntry treeEntry in aTree.Items)
            {
                if (treeEntry.Name == aName)
                {
                    return treeEntry.Item as ITree;
                }
            }

            Log.Write("git", "Folder {0} not found", aName);
            return null;
        }
    }
}
