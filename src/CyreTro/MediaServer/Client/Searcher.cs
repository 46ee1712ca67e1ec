using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Client
{
    /// <summary>
    /// Read-only, bindable results of one audio query. The list is rebuilt from scratch whenever
    /// Tag or Search changes, and every list mutator throws NotSupportedException.
    /// </summary>
    public class Searcher : ISearcher, IList, ICollection, IEnumerable, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private const string kPageTypeFolders = "Folders";
        private const string kPageTypeItems = "Items";
        private IQueryHandler iQueryHandler;
        private ITagManager iTagManager;
        private string iTag;
        private string iSearch;
        private List<ViewableDatum> iPage;

        public Searcher(IQueryHandler aQueryHandler, ITagManager aTagManager)
        {
            iQueryHandler = aQueryHandler;
            iTagManager = aTagManager;
            // No query runs at construction. The page stays empty until Tag or Search is first set
            // to a different value.
            iSearch = string.Empty;
            iPage = new List<ViewableDatum>();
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
            return iPage.Contains(aValue);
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
        /// Occurs when the collection changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
    
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    
        public string Tag
        {
            get
            {
                return iTag;
            }
            set
            {
                // Setting the same value does nothing and sends no request. The property event
                // fires before the query runs, so handlers see the new Tag alongside the old
                // results.
                if (iTag != value)
                {
                    iTag = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Tag"));
                    }
                    DoSearch();
                }
            }
        }
        
        public string Search
        {
            get
            {
                return iSearch;
            }
            set
            {
                // As with Tag, an unchanged value sends no request, and the event precedes the
                // query.
                if (iSearch != value)
                {
                    iSearch = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Search"));
                    }
                    DoSearch();
                }
            }
        }
        
        /// <summary>
        /// The query runs synchronously on the thread that set the property.
        /// </summary>
        private void DoSearch()
        {
            // A fresh list is assigned first, so a failed query leaves the page empty rather than
            // still showing the previous results.
            iPage = new List<ViewableDatum>();

            // Any exception from the tag lookup, the query or enumerating its response is
            // swallowed. Results added before the failure stay in the page.
            try
            {
                Request request = new Request(TagRealm.Server);

                // A null tag searches free text; otherwise the text is matched within the named
                // audio tag.
                if (iTag == null)
                {
                    request.AddSearch(iSearch);
                }
                else
                {
                    ITag tag = iTagManager.Audio[iTag];
                    request.AddMatch(tag, iSearch);
                }

                IEnumerable<IDatum> response = iQueryHandler.Query(request);

                foreach (IDatum datum in response)
                {
                    iPage.Add(new ViewableDatum(datum));
                }
            }
            catch (System.Exception)
            {
            } 

            // Reset is raised even after a failure, so bound views always refresh.
            if (CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    
        /// <summary>
        /// Search results are always items, never folders.
        /// </summary>
        public string PageType
        {
            get
            {
                return kPageTypeItems;
            }
        }
    }
}
