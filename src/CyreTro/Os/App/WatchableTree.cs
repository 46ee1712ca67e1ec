using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Path helpers of the file system chooser.
    /// </summary>
    public static class FileSystemHelper
    {
        private static readonly char kSeparator = Path.DirectorySeparatorChar;

        /// <summary>
        /// A root without its trailing separator ("C:\" gives "C:"); a bare "/" stays.
        /// </summary>
        public static string StripRoot(string aRoot)
        {
            if (aRoot.Length > 1 && aRoot[aRoot.Length - 1] == kSeparator) {
                return aRoot.Substring(0, aRoot.Length - 1);
            }

            return aRoot;
        }

        /// <summary>
        /// The path with one kind of separator and no trailing one, unless it is a bare root.
        /// </summary>
        public static string NormalizePath(string aPath)
        {
            string path = aPath.Replace(Path.AltDirectorySeparatorChar, kSeparator);

            if (path.Length > 1 && path[path.Length - 1] == kSeparator && Path.GetPathRoot(path) != path) {
                path = path.Substring(0, path.Length - 1);
            }

            return path;
        }

        /// <summary>
        /// The root, as listed, that is the longest prefix of the path, followed by the path's
        /// segments below it; empty when no root holds the path.
        /// </summary>
        public static IEnumerable<string> GetDefaultPath(IEnumerable<string> aRoots, string aPath)
        {
            StringComparison comparison = kSeparator == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string best = null;
            string rest = null;

            foreach (string root in aRoots) {
                string prefix = NormalizePath(root);

                if (prefix[prefix.Length - 1] != kSeparator) {
                    prefix += kSeparator;
                }

                if ((aPath + kSeparator).StartsWith(prefix, comparison) && (best == null || root.Length > best.Length)) {
                    best = root;
                    rest = aPath.Length > prefix.Length ? aPath.Substring(prefix.Length) : string.Empty;
                }
            }

            if (best == null) {
                return new string[0];
            }

            return new string[] { best }.Concat(rest.Split(new char[] { kSeparator }, StringSplitOptions.RemoveEmptyEntries)).ToList();
        }
    }

    /// <summary>
    /// A folder or file of a watched tree.
    /// </summary>
    public class WatchableTreeItem
    {
        private readonly string iName;
        private readonly bool iIsLeaf;

        public WatchableTreeItem(string aName, bool aIsLeaf)
        {
            iName = aName;
            iIsLeaf = aIsLeaf;
        }

        public string Name { get { return iName; } }

        /// <summary>
        /// True for a file.
        /// </summary>
        public bool IsLeaf { get { return iIsLeaf; } }
    }

    /// <summary>
    /// Lists the folders, and optionally the files matching a pattern, below a root, and ticks on
    /// the watchable thread every interval so open listings are checked for changes.
    /// </summary>
    public class WatchableTreeFileSystem : IDisposable
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly string iRoot;
        private readonly bool iSelectFiles;
        private readonly string iSearchPattern;
        private readonly Timer iTimer;
        private bool iDisposed;

        internal event Action Tick;

        public WatchableTreeFileSystem(IWatchableThread aWatchableThread, double aFolderCheckIntervalMs, string aInitialRoot, bool aSelectFiles, string aSearchPattern)
        {
            iWatchableThread = aWatchableThread;
            // A stripped drive root such as "C:" gets its separator back.
            iRoot = aInitialRoot.EndsWith(":") ? aInitialRoot + Path.DirectorySeparatorChar : aInitialRoot;
            iSelectFiles = aSelectFiles;
            iSearchPattern = string.IsNullOrEmpty(aSearchPattern) ? "*" : aSearchPattern;
            iTimer = new Timer(s => iWatchableThread.Schedule(OnTick), null, (long)aFolderCheckIntervalMs, (long)aFolderCheckIntervalMs);
        }

        public IWatchableThread WatchableThread { get { return iWatchableThread; } }

        private void OnTick()
        {
            if (!iDisposed && Tick != null) {
                Tick();
            }
        }

        /// <summary>
        /// Folders then files, each sorted by name; throws if the folder cannot be read.
        /// </summary>
        internal IList<WatchableTreeItem> List(IEnumerable<string> aPath)
        {
            string folder = Path.Combine(new string[] { iRoot }.Concat(aPath).ToArray());
            List<WatchableTreeItem> items = Directory.GetDirectories(folder).Select(d => Path.GetFileName(d)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => new WatchableTreeItem(n, false)).ToList();

            if (iSelectFiles) {
                items.AddRange(Directory.GetFiles(folder, iSearchPattern).Select(f => Path.GetFileName(f)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => new WatchableTreeItem(n, true)));
            }

            return items;
        }

        /// <summary>
        /// Called on the watchable thread, so a tick already queued finds it disposed.
        /// </summary>
        public void Dispose()
        {
            iTimer.Dispose();
            iDisposed = true;
        }
    }

    /// <summary>
    /// A position in a watched tree: the path below the root, the items there, whether it can be
    /// read and whether Up is possible. Used on the watchable thread.
    /// </summary>
    public class WatchableTreeBrowser<T> : IDisposable where T : WatchableTreeItem
    {
        private readonly WatchableTreeFileSystem iFileSystem;
        private readonly Watchable<IEnumerable<string>> iPath;
        private readonly Watchable<IList<T>> iChildren;
        private readonly Watchable<bool> iUpAvailable;
        private readonly Watchable<bool> iValid;
        private List<string> iCurrent;

        public WatchableTreeBrowser(WatchableTreeFileSystem aFileSystem, IEnumerable<string> aPath)
        {
            iFileSystem = aFileSystem;
            IWatchableThread thread = aFileSystem.WatchableThread;
            iCurrent = aPath.ToList();
            iPath = new Watchable<IEnumerable<string>>(thread, "Path", iCurrent);
            iChildren = new Watchable<IList<T>>(thread, "Children", new List<T>());
            iUpAvailable = new Watchable<bool>(thread, "UpAvailable", iCurrent.Count > 0);
            iValid = new Watchable<bool>(thread, "Valid", true);
            Refresh(false);
            iFileSystem.Tick += OnTick;
        }

        public IWatchable<IEnumerable<string>> Path { get { return iPath; } }

        public IWatchable<IList<T>> Children { get { return iChildren; } }

        public IWatchable<bool> UpAvailable { get { return iUpAvailable; } }

        public IWatchable<bool> Valid { get { return iValid; } }

        public void Home()
        {
            Navigate(new string[0]);
        }

        /// <summary>
        /// Does nothing at the root.
        /// </summary>
        public void Up()
        {
            if (iCurrent.Count > 0) {
                Navigate(iCurrent.Take(iCurrent.Count - 1));
            }
        }

        public void Down(T aItem)
        {
            Navigate(iCurrent.Concat(new string[] { aItem.Name }));
        }

        public void Navigate(IEnumerable<string> aPath)
        {
            iCurrent = aPath.ToList();
            iPath.Update(iCurrent);
            iUpAvailable.Update(iCurrent.Count > 0);
            Refresh(false);
        }

        private void OnTick()
        {
            Refresh(true);
        }

        private void Refresh(bool aOnlyIfChanged)
        {
            IList<T> children;
            bool valid = true;

            try {
                children = iFileSystem.List(iCurrent).Select(i => (T)i).ToList();
            }
            catch (Exception) {
                children = new List<T>();
                valid = false;
            }

            if (!aOnlyIfChanged || !children.Select(c => c.Name + c.IsLeaf).SequenceEqual(iChildren.Value.Select(c => c.Name + c.IsLeaf))) {
                iChildren.Update(children);
            }

            if (valid != iValid.Value) {
                iValid.Update(valid);
            }
        }

        public void Dispose()
        {
            iFileSystem.Tick -= OnTick;
            iPath.Dispose();
            iChildren.Dispose();
            iUpAvailable.Dispose();
            iValid.Dispose();
        }
    }

    /// <summary>
    /// Shows a tree browser's items in a virtual list; rows are made only when the list asks.
    /// </summary>
    public class BindingTreeBrowser<T> : IVirtualHandler, IDisposable where T : WatchableTreeItem
    {
        private readonly Func<T, IControl> iFactory;
        private readonly IVirtualContainer iList;
        private readonly List<IControl> iRows;
        private readonly Binding<IList<T>> iBinding;
        private IList<T> iChildren;

        public BindingTreeBrowser(WatchableTreeBrowser<T> aBrowser, Func<T, IControl> aFactory, IVirtualContainer aList)
        {
            iFactory = aFactory;
            iList = aList;
            iRows = new List<IControl>();
            iList.Bind(this);
            iBinding = new Binding<IList<T>>(aBrowser.Children, OnChildren);
        }

        private void OnChildren(IList<T> aChildren)
        {
            DisposeRows();
            iChildren = aChildren;
            iList.ContentsChanged((uint)aChildren.Count);
        }

        public void Get(uint aStartIndex, uint aCount)
        {
            for (uint i = aStartIndex; i < iChildren.Count && i - aStartIndex < aCount; i++) {
                IControl row = iFactory(iChildren[(int)i]);
                iRows.Add(row);
                iList.Set(i, row);
            }
        }

        private void DisposeRows()
        {
            foreach (IControl row in iRows) {
                row.Dispose();
            }

            iRows.Clear();
        }

        public void Dispose()
        {
            iBinding.Dispose();
            DisposeRows();
        }
    }

    /// <summary>
    /// Keeps a path control showing a tree browser's path, and moves the browser when the path
    /// control is used.
    /// </summary>
    public class BindingTreeBrowserPath<T> : IDisposable where T : WatchableTreeItem
    {
        private readonly WatchableTreeBrowser<T> iBrowser;
        private readonly IPathControl iPathControl;
        private readonly Binding<IEnumerable<string>> iBinding;

        public BindingTreeBrowserPath(WatchableTreeBrowser<T> aBrowser, IPathControl aPathControl)
        {
            iBrowser = aBrowser;
            iPathControl = aPathControl;
            iBinding = new Binding<IEnumerable<string>>(aBrowser.Path, p => iPathControl.SetPath(p));
            iPathControl.PathChanged += OnPathChanged;
        }

        private void OnPathChanged(object aSender, EventArgs aArgs)
        {
            iBrowser.Navigate(iPathControl.GetPath());
        }

        public void Dispose()
        {
            iPathControl.PathChanged -= OnPathChanged;
            iBinding.Dispose();
        }
    }
}
