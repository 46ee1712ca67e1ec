/*
 * Maintains the set of root music folders and keeps the database in step with their contents on
 * disk. Add and Remove validate and update iRoots under iLock, then publish status changes. All
 * scanning and removal work is queued as jobs and run one at a time on the background thread. A
 * scan walks each tree recursively, compares each directory's hash with its stored row, matches
 * subdirectories to child rows by name, and reports adds, updates and removals to the folder
 * database handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Keeps the music folders: roots are Folder rows with no parent, each published as a
    /// watchable status whose id is its path. One background thread scans and removes roots in
    /// turn; every root is scanned once at start. A folder is re-read only when the hash of its
    /// file names, sizes and times has changed.
    /// </summary>
    public class FolderManager : IFolderManager, IDisposable
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly IDatabase iDatabase;
        private readonly IFolderDatabaseHandler iHandler;
        /// <summary>
        /// Passed to the handler, so its changes go through IDatabase.Modify.
        /// </summary>
        private readonly IDatabaseMutator iMutator;
        private readonly WatchableUnordered<IWatchable<IFolderStatus>> iFolders;
        /// <summary>
        /// Keyed by the root's path as stored in its row; read and written only under iLock.
        /// </summary>
        private readonly Dictionary<string, Root> iRoots;
        private readonly object iLock;
        /// <summary>
        /// Jobs for the background thread. The constructor queues one scan per existing root before
        /// the thread starts.
        /// </summary>
        private readonly BlockingCollection<Action> iJobs;
        private readonly Thread iThread;
        /// <summary>
        /// Volatile so the background thread sees the flag set by Dispose without taking the lock.
        /// </summary>
        private volatile bool iDisposed;

        public FolderManager(IWatchableThread aWatchableThread, IDatabase aDatabase, IFolderDatabaseHandler aHandler)
        {
            iWatchableThread = aWatchableThread;
            iDatabase = aDatabase;
            iHandler = aHandler;
            iMutator = new DatabaseMutator(aDatabase);
            iFolders = new WatchableUnordered<IWatchable<IFolderStatus>>(aWatchableThread);
            iRoots = new Dictionary<string, Root>();
            iLock = new object();
            iJobs = new BlockingCollection<Action>();

            // FindFolders(null) gives the parentless rows, that is, the roots. No lock is taken
            // here because the thread has not started yet.
            foreach (IFolder folder in iDatabase.FindFolders(null))
            {
                iFolders.Add(AddRoot(folder).Status);
            }

            iThread = new Thread(Run);
            iThread.IsBackground = true;
            iThread.Name = "FolderManager";
            iThread.Start();
        }

        public IWatchableUnordered<IWatchable<IFolderStatus>> Folders
        {
            get { return iFolders; }
        }

        public void Add(string aFolder, bool aRemovable)
        {
            // The checks run in order: blank or invalid text, then a relative path, then a missing
            // directory. Each failure throws its own exception.
            if (string.IsNullOrWhiteSpace(aFolder) || aFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new FolderManagerInvalidPathException();
            }
            if (!Path.IsPathRooted(aFolder))
            {
                throw new FolderManagerRelativePathException();
            }
            if (!Directory.Exists(aFolder))
            {
                throw new FolderManagerInvalidPathException();
            }

            // Normalises to a full path without trailing separators, so C:\Music\ and C:\Music
            // give the same key. A bare root such as C:\ keeps its separator.
            string path = Path.GetFullPath(aFolder);
            if (path.Length > Path.GetPathRoot(path).Length)
            {
                path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            Root added;
            lock (iLock)
            {
                // The comparison is ordinal, so paths that differ only in case count as different
                // roots.
                foreach (string root in iRoots.Keys)
                {
                    if (root == path)
                    {
                        throw new FolderManagerDuplicatePathException();
                    }
                    // Nesting in either direction is refused, so no folder belongs to two roots.
                    if (IsWithin(path, root) || IsWithin(root, path))
                    {
                        throw new FolderManagerOverlappingPathException();
                    }
                }

                IFolder folder = null;
                // The row is created inside the lock, so a concurrent Add of the same path cannot
                // also pass the duplicate check.
                iMutator.Modify(aTransaction => folder = aTransaction.AddFolder(null, path, aRemovable));
                added = AddRoot(folder);
            }

            // Outside the lock: this waits for the watchable thread, which may be waiting for the lock.
            iFolders.Add(added.Status);
        }

        public void Remove(string aFolder)
        {
            Root root;
            lock (iLock)
            {
                // A second Remove, while the first is still pending, does nothing.
                if (!iRoots.TryGetValue(aFolder, out root) || root.Removing)
                {
                    return;
                }
                // Set before the job is queued, so any scan already queued for this root sees it
                // and returns early.
                root.Removing = true;
            }

            Publish(root);
            iJobs.Add(() => RemoveRoot(root));
        }

        public void Scan(string aFolder)
        {
            Root root;
            lock (iLock)
            {
                if (!iRoots.TryGetValue(aFolder, out root))
                {
                    return;
                }
            }

            // A scan of a root that is being removed is still queued, but ScanRoot returns at once
            // because Removing is set.
            iJobs.Add(() => ScanRoot(root));
        }

        /// <summary>
        /// Stops after the folder being read; the rest of the queue is dropped.
        /// </summary>
        public void Dispose()
        {
            // The order matters. The flag stops both the walk and the job loop; CompleteAdding
            // ends the consuming enumeration; Join waits for the current job to finish before the
            // watchables are disposed.
            iDisposed = true;
            iJobs.CompleteAdding();
            iThread.Join();
            iFolders.Dispose();

            foreach (Root root in iRoots.Values)
            {
                root.Status.Dispose();
            }
        }

        private static bool IsWithin(string aPath, string aRoot)
        {
            // The separator is appended so that a path which only shares a prefix is not within
            // the root: C:\Music2 is not within C:\Music, but C:\Music\Rock is.
            string prefix = aRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) ? aRoot : aRoot + Path.DirectorySeparatorChar;
            return aPath.StartsWith(prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Call with iLock held or before the thread starts. Queues the root's first scan.
        /// </summary>
        private Root AddRoot(IFolder aFolder)
        {
            var root = new Root(aFolder);
            // Present is set now, so the first status published reflects the disk before any scan.
            root.Present = Directory.Exists(aFolder.Name);
            root.Status = new Watchable<IFolderStatus>(iWatchableThread, aFolder.Name, root.CreateStatus());
            iRoots.Add(aFolder.Name, root);
            // Every root added, at start or through Add, gets a first scan.
            iJobs.Add(() => ScanRoot(root));
            return root;
        }

        private void Publish(Root aRoot)
        {
            IFolderStatus status;
            lock (iLock)
            {
                // The snapshot is taken under the lock so the three flags are read together; only
                // the snapshot goes to the watchable thread.
                status = aRoot.CreateStatus();
            }

            // Scheduled, not executed: the watchable thread may be waiting in Dispose for this one.
            iWatchableThread.Schedule(() => aRoot.Status.Update(status));
        }

        private void Run()
        {
            foreach (Action job in iJobs.GetConsumingEnumerable())
            {
                // Checked before each job, so jobs still queued at Dispose are skipped.
                if (iDisposed)
                {
                    break;
                }

                // A failing job is logged, and the loop goes on with the next one, so later scans
                // still run.
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    Log.Write("folder", "{0}", e);
                }
            }
        }

        /// <summary>
        /// A root that is missing (an unplugged drive, say) keeps what the database holds for it.
        /// </summary>
        private void ScanRoot(Root aRoot)
        {
            var directory = new DirectoryInfo(aRoot.Folder.Name);

            lock (iLock)
            {
                if (aRoot.Removing)
                {
                    return;
                }
                // Scanning is only set when the directory exists, so a missing root is published
                // as absent and not scanning.
                aRoot.Present = directory.Exists;
                aRoot.Scanning = aRoot.Present;
            }

            Publish(aRoot);

            try
            {
                if (aRoot.Present)
                {
                    ScanFolder(aRoot.Folder, directory, aRoot.Folder);
                }
            }
            finally
            {
                // Runs even if the walk throws, so the status is not left at scanning.
                lock (iLock)
                {
                    aRoot.Scanning = false;
                }
                Publish(aRoot);
            }
        }

        /// <summary>
        /// Subfolders are matched to their rows by name.
        /// </summary>
        private void ScanFolder(IFolder aRoot, DirectoryInfo aDirectory, IFolder aFolder)
        {
            // Checked at each directory, so Dispose cuts a long walk short.
            if (iDisposed)
            {
                return;
            }

            string hash = ContentHash(aDirectory);
            // Only a changed hash triggers an update; an unchanged folder is still walked for its
            // subfolders.
            if (hash != aFolder.Hash)
            {
                iHandler.UpdateFolder(iMutator, new ModifiedFolder(aDirectory, aFolder, aRoot, hash));
            }

            // The child rows of this folder, keyed by directory name. Each one matched on disk is
            // taken out, so whatever is left has gone from disk.
            Dictionary<string, IFolder> known = iDatabase.FindFolders(aFolder).ToDictionary(folder => folder.Name);

            foreach (DirectoryInfo directory in aDirectory.GetDirectories())
            {
                IFolder folder;
                if (known.TryGetValue(directory.Name, out folder))
                {
                    known.Remove(directory.Name);
                }
                else
                {
                    var added = new AddedFolder(directory, aFolder, aRoot, ContentHash(directory));
                    iHandler.AddFolder(iMutator, added);
                    // The new row is read back from the added-folder object, which sets it when
                    // its UpdateFolderDatabase runs.
                    folder = added.Folder;
                }
                // The walk is depth-first and visits every subfolder, whether or not its parent
                // changed.
                ScanFolder(aRoot, directory, folder);
            }

            foreach (IFolder folder in known.Values)
            {
                RemoveFolder(aRoot, folder);
            }
        }

        private void RemoveFolder(IFolder aRoot, IFolder aFolder)
        {
            // Children are removed before their parent, deepest first.
            foreach (IFolder folder in iDatabase.FindFolders(aFolder))
            {
                RemoveFolder(aRoot, folder);
            }

            iHandler.RemoveFolder(iMutator, new RemovedFolder(aFolder, aRoot));
        }

        private void RemoveRoot(Root aRoot)
        {
            // The handler first clears its own data for the whole tree. Then the folder rows are
            // deleted, children first, inside one Modify call.
            iHandler.RemoveTree(iMutator, aRoot.Folder);
            iMutator.Modify(aTransaction => RemoveFolderRows(aTransaction, aRoot.Folder));

            lock (iLock)
            {
                // The root leaves iRoots only after the database work, so an Add of the same path
                // is refused until then.
                iRoots.Remove(aRoot.Folder.Name);
            }

            // Scheduled rather than executed, for the same reason as in Publish.
            iWatchableThread.Schedule(() =>
            {
                iFolders.Remove(aRoot.Status);
                aRoot.Status.Dispose();
            });
        }

        private static void RemoveFolderRows(ITransaction aTransaction, IFolder aFolder)
        {
            foreach (IFolder folder in aTransaction.FindFolders(aFolder))
            {
                RemoveFolderRows(aTransaction, folder);
            }

            aTransaction.RemoveFolder(aFolder);
        }

        private static string ContentHash(DirectoryInfo aDirectory)
        {
            var text = new StringBuilder();

            foreach (FileInfo file in aDirectory.GetFiles().OrderBy(file => file.Name, StringComparer.Ordinal))
            {
                // One line per file: name, size in bytes and last write time in UTC ticks. Files
                // are taken in ordinal name order, so the hash does not depend on the order
                // GetFiles returns them. Subfolders are not included, so a change further down
                // does not alter a parent's hash.
                text.AppendFormat("{0}|{1}|{2}\n", file.Name, file.Length, file.LastWriteTimeUtc.Ticks);
            }

            return text.ToString().Hash();
        }

        /// <summary>
        /// Mutable per-root state. Present, Scanning and Removing are read and written under iLock;
        /// Status is set once in AddRoot.
        /// </summary>
        private class Root
        {
            public readonly IFolder Folder;
            public Watchable<IFolderStatus> Status;
            public bool Present;
            public bool Scanning;
            public bool Removing;

            public Root(IFolder aFolder)
            {
                Folder = aFolder;
            }

            public IFolderStatus CreateStatus()
            {
                return new FolderStatus(Folder.Removable, Present, Scanning, Removing);
            }
        }

        private class DatabaseMutator : IDatabaseMutator
        {
            private readonly IDatabase iDatabase;

            public DatabaseMutator(IDatabase aDatabase)
            {
                iDatabase = aDatabase;
            }

            public void Modify(Action<ITransaction> aMutation)
            {
                iDatabase.Modify(aMutation);
            }
        }

        /// <summary>
        /// Describes a subfolder found on disk that has no row yet; the handler uses it to create
        /// the row.
        /// </summary>
        private class AddedFolder : IAddedFolder
        {
            private readonly DirectoryInfo iDirectory;
            private readonly IFolder iParent;
            private readonly IFolder iRoot;
            private readonly string iHash;

            public AddedFolder(DirectoryInfo aDirectory, IFolder aParent, IFolder aRoot, string aHash)
            {
                iDirectory = aDirectory;
                iParent = aParent;
                iRoot = aRoot;
                iHash = aHash;
            }

            public DirectoryInfo DirectoryInfo
            {
                get { return iDirectory; }
            }

            public IFolder Parent
            {
                get { return iParent; }
            }

            public IFolder Root
            {
                get { return iRoot; }
            }

            /// <summary>
            /// The row made by UpdateFolderDatabase.
            /// </summary>
            public IFolder Folder { get; private set; }

            public IFolder UpdateFolderDatabase(ITransaction aTransaction)
            {
                // The new row takes its removable flag from the root and is stamped with the hash
                // computed when the folder was found.
                Folder = aTransaction.AddFolder(iParent, iDirectory.Name, iRoot.Removable);
                aTransaction.UpdateFolder(Folder, iHash);
                return Folder;
            }
        }

        private class ModifiedFolder : IModifiedFolder
        {
            private readonly DirectoryInfo iDirectory;
            private readonly IFolder iSelf;
            private readonly IFolder iRoot;
            private readonly string iHash;

            public ModifiedFolder(DirectoryInfo aDirectory, IFolder aSelf, IFolder aRoot, string aHash)
            {
                iDirectory = aDirectory;
                iSelf = aSelf;
                iRoot = aRoot;
                iHash = aHash;
            }

            public DirectoryInfo DirectoryInfo
            {
                get { return iDirectory; }
            }

            public IFolder Self
            {
                get { return iSelf; }
            }

            public IFolder Root
            {
                get { return iRoot; }
            }

            public void UpdateFolderDatabase(ITransaction aTransaction)
            {
                // Stores the new hash, so the next scan leaves this folder alone if nothing has
                // changed.
                aTransaction.UpdateFolder(iSelf, iHash);
            }
        }

        private class RemovedFolder : IRemovedFolder
        {
            private readonly IFolder iSelf;
            private readonly IFolder iRoot;

            public RemovedFolder(IFolder aSelf, IFolder aRoot)
            {
                iSelf = aSelf;
                iRoot = aRoot;
            }

            public IFolder Self
            {
                get { return iSelf; }
            }

            public IFolder Root
            {
                get { return iRoot; }
            }

            public void UpdateFolderDatabase(ITransaction aTransaction)
            {
                // Removes only this row; the manager's RemoveFolder has already removed the
                // children first.
                aTransaction.RemoveFolder(iSelf);
            }
        }
    }
}
