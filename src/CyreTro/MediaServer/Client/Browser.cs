using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Client
{
    /// <summary>
    /// Read-only, bindable view of the current page. Location works as a stack: its first entry is
    /// the name of the chosen home entry, and each later entry is a tag value picked on the page
    /// above. Every list mutator throws NotSupportedException, so only navigation changes the
    /// contents.
    /// </summary>
    public class Browser : IBrowser, IList, ICollection, IEnumerable, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private const string kPageTypeFolders = "Folders";
        private const string kPageTypeItems = "Items";
        private readonly IQueryHandler iQueryHandler;
        private readonly IBrowseTree iBrowseTree;
        private readonly IMirror<IBrowseChild> iMirror;
        private string iPath;
        private List<String> iLocation;
        private List<ViewableDatum> iHomePage;
        private List<ViewableDatum> iPage;
        private int iHomeEntryIndex;
        private bool iLeaf;

        public Browser(IQueryHandler aQueryHandler, IBrowseTree aBrowseTree)
        {
            iQueryHandler = aQueryHandler;
            iBrowseTree = aBrowseTree;
            // Open runs before Value is read. The home page is built once here from that
            // snapshot, and no shown code rebuilds it.
            iMirror = new Mirror<IBrowseChild>(iBrowseTree.BrowseTree);
            iMirror.Open();
            iHomePage = new List<ViewableDatum>(iMirror.Value.Select(s => new ViewableDatum(s.Name)));
            iLocation = new List<String>();
            iPage = new List<ViewableDatum>();
            iLeaf = false;
        }

        /// <summary>
        /// Gets the number of items in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return iPage.Count;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the collection is synchronized.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the collection.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return iPage;
            }
        }

        /// <summary>
        /// Copies the items of the collection to an array, starting at a particular array index.
        /// </summary>
        /// <param name="aArray">One-dimensional array that is the destination of the items copied from the collection.</param>
        /// <param name="aIndex">Zero-based index in array at which to begin copying.</param>
        public void CopyTo(Array aArray, int aIndex)
        {
            ((ICollection)iPage).CopyTo(aArray, aIndex);
        }

        /// <summary>
        /// Gets a value indicating whether the collection has a fixed size.
        /// </summary>
        public bool IsFixedSize
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the collection is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        /// <param name="aIndex">The index.</param>
        public object this[int aIndex]
        {
            get
            {
                return iPage[aIndex];
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }
        
        /// <summary>
        /// Adds an item to the collection.
        /// </summary>
        /// <param name="aValue">The object to add.</param>
        public int Add(object aValue)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        public void Clear()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Determines whether the collection contains a specific value.
        /// </summary>
        /// <param name="aValue">The object to locate.</param>
        /// <returns>True if the object is found in the collection; otherwise, false.</returns>
        public bool Contains(object aValue)
        {
            return iPage.Contains(aValue as ViewableDatum);
        }

        /// <summary>
        /// Determines the index of a specific item in the collection.
        /// </summary>
        /// <param name="aValue">The object to locate.</param>
        /// <returns>The index of value if found in the collection; otherwise, -1.</returns>
        public int IndexOf(object aValue)
        {
            return iPage.IndexOf(aValue as ViewableDatum);
        }

        /// <summary>
        /// Inserts an item to the collection at the specified index.
        /// </summary>
        /// <param name="aIndex">The zero-based index at which value should be inserted.</param>
        /// <param name="aValue">The object to insert into the collection.</param>
        public void Insert(int aIndex, object aValue)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the collection.
        /// </summary>
        /// <param name="aValue">The object to remove from the collection.</param>
        public void Remove(object aValue)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Removes the item at the specified index.
        /// </summary>
        /// <param name="aIndex">The zero-based index of the item to remove.</param>
        public void RemoveAt(int aIndex)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public IEnumerator GetEnumerator()
        {
            return iPage.GetEnumerator();
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when the collection changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Path stays null and the page stays empty until this first refresh. It raises the same
        /// notifications as any other move.
        /// </summary>
        public void Open()
        {
            LocationUpdated();
        }

        public void Home()
        {
            // At the root nothing is cleared and no event fires.
            if (iLocation.Count > 0)
            {
                iLocation.Clear();
                LocationUpdated();
            }
        }


        public void Up()
        {
            int count = iLocation.Count;

            // Up at the root does nothing.
            if (count > 0)
            {
                iLocation.RemoveAt(count - 1);
                LocationUpdated();
            }
        }

        public void Down(int aEntry)
        {
            if (aEntry < 0)
            {
                return;
            }

            // A leaf page holds items, not folders, so there is nothing to descend into.
            if (iLeaf)
            {
                return;
            }

            // At the root the entry indexes the mirror's children, in the same order the home page
            // was built from. The index is kept because every deeper level reads that child's
            // browse steps. An index past the end throws from ElementAt.
            if (iLocation.Count == 0)
            {
                iHomeEntryIndex = aEntry;
                IBrowseChild child = iMirror.Value.ElementAt(iHomeEntryIndex);
                iLocation.Add(child.Name);
            }
            else
            {
                ViewableDatum viewableDatum = iPage.ElementAt(aEntry);
                IBrowseChild child = iMirror.Value.ElementAt(iHomeEntryIndex);
                // The step is read before the Add because it depends on the current depth. With
                // Location ["Albums"] the count is 1, so step 0 gives the tag whose value in the
                // chosen datum becomes the second entry.
                IBrowseStep step = child.Map.BrowseSteps.ElementAt(iLocation.Count - 1);
                iLocation.Add(viewableDatum.Find(step.Tag));
            }

            LocationUpdated();
        }

        public string PageType
        {
            get
            {
                return iLeaf ? kPageTypeItems : kPageTypeFolders;
            }
        }
        
        public string Path
        {
            get
            {
                return iPath;
            }
        }

        public IList<String> Location
        {
            get
            {
                return iLocation.AsReadOnly();
            }
        }

        private void LocationUpdated()
        {
            StringBuilder sb = new StringBuilder();

            // For example, ["Albums", "Blue"] gives "/Albums/Blue", and an empty location gives
            // "/".
            foreach (string s in iLocation)
            {
                sb.Append("/" + s);
            }

            iPath = sb.ToString();
            
            if (iPath.Length == 0)
            {
                iPath = "/";
            }

            // Path and Location are announced before PageUpdated runs, so handlers still see the
            // old page and Count.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Path"));
                PropertyChanged(this, new PropertyChangedEventArgs("Location"));
            }

            PageUpdated();
        }


        private void PageUpdated()
        {
            // Keeping the previous value lets PageType be announced only when it actually flips.
            bool leaf = iLeaf;

            if (iLocation.Count == 0)
            {
                // The home list itself is used, not a copy.
                iPage = iHomePage;
                iLeaf = false;
            }
            else
            {
                IBrowseChild child = iMirror.Value.ElementAt(iHomeEntryIndex);
                // The first entry names the child already selected by iHomeEntryIndex, so only
                // the tag values after it describe the node.
                IEnumerable<string> path = iLocation.Skip(1);
                IBrowseNode node = child.CreateBrowseNode(path);
                IRequest request = node.CreateRequest();
                // A request with no tag to list returns items, which makes this a leaf page.
                iLeaf = request.ListTag == null;
                iPage = new Page(iQueryHandler, request).Value;
            }

            if (leaf != iLeaf && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("PageType"));
            }

            if (CollectionChanged != null)
            {
                // The whole list was replaced, so Reset is the only fitting change action.
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
