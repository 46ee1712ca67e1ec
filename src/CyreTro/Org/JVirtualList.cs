using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    /// <summary>Options controlling the behavious and appearance of a virutal list.</summary>
    public class JVirtualListOptions
    {
        public JVirtualListOptions() 
        {
            HorizontalScroll = false;
            // The defaults allow up to 1000 items in the data cache and up to 50 rendered in the
            // DOM.
            MaxDataCache = 1000;
            MaxDomCache = 50;
            Width = null;
            Height = null;
            ScrollDelay = 200;
        }

        /// <summary>Flag indicating whether the list scrolls horizontally, vertically scrolling by default.</summary>
        public bool HorizontalScroll { get; set; }

        /// <summary>Maximum size of the data cache, meaning the maximum number of virtual items known to the virtual list.</summary>
        public int MaxDataCache { get; set; }

        /// <summary>Maximum number of items in Dom cache (i.e. number of virtual items that exist as elements in the DOM).</summary>
        public int MaxDomCache { get; set; }

        /// <summary>The width of the virtual list.</summary>
        public string Width { get; set; }

        /// <summary>The height of the virtual list.</summary>
        public string Height { get; set; }

        /// <summary>The scroll delay passed to the virtual list.</summary>
        public int ScrollDelay { get; set; }
    }

    /// <summary>Instance of a virtual list.</summary>
    public class JVirtualList : Control, IVirtualContainer
    {
        private uint iDataStartIndex;
        private uint iDataEndIndex;
        private EventHandler<EventArgs> iGetData;
        private EventHandler<EventArgs> iVclick;
        private IVirtualHandler iHandler;
        private string iValue;
        private bool iInitialized;
        private JVirtualListOptions iOptions;
        /// <summary>
        /// Keeps every control passed to Set so Clear can dispose of it later; the list only grows
        /// until Clear is called.
        /// </summary>
        private List<IControl> iControls;

        /// <summary>Create a JVirtual list.</summary>
        /// <param name="aModuleControl">The module.</param>
        /// <param name="aOptions">The options to be used to initialize the virtual list.</param>
        internal JVirtualList(IModuleControl aModuleControl, JVirtualListOptions aOptions)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjvirtuallist'></div>", aModuleControl.Id)
        {
            iOptions = aOptions;

            ControlRegisterEventHandler("vclick", OnVclick);
            ControlRegisterEventHandler("getdata", OnGetData);

            iControls = new List<IControl>();
        }

        /// <summary>Bind a virtual handler to the virtual list.</summary>
        /// <param name="aVirtualHandler">The handler to be bound to the virtual list.</param>
        public void Bind(IVirtualHandler aVirtualHandler)
        {
            iHandler = aVirtualHandler;
        }

        private void OnVclick(IDictionary<string, string> aProperties)
        {
            iValue = aProperties["value"];
            if (iVclick != null)
            {
                iVclick(this, new EventArgs());
            }
        }

        /// <summary>Dispose of the controls that have been set in the virtual list and forget them.</summary>
        public void Clear()
        {
            // Disposes of every control that was set, then forgets them all.
            foreach (var xControl in iControls)
            {
                xControl.Dispose();
            }
            iControls.Clear();
        }

        /// <summary>Tell the virtual list that the total count of items has changed.</summary>
        /// <param name="aCount">The new total count of items.</param>
        public void ContentsChanged(uint aCount)
        {
            var xappSafeJs = String.Empty;
            // The first call creates the widget in the page together with all the options; later
            // calls only update the item count. The options are therefore read once, on the first
            // call, and changing them afterwards has no effect.
            if (!iInitialized)
            {
                iInitialized = true;

                // Create the virtual list
                xappSafeJs = "{0}.ohjvirtuallist({{horizontalscroll:{2},maxdatacache:{3},maxdomcache:{4},width:'{5}',height:'{6}',scrolldelay:{7},itemcount:[{1}],extend:ohjui.ohjxappvirtuallist, ongetdata:function(event,startIndex, endIndex) {{ xappforms.tx('{8}', 'getdata', [['startindex',startIndex.toString()],['endindex',endIndex.toString()]]); }} }});";
            }
            else
            {
                xappSafeJs = "{0}.data('ohj').setItemCount([{1}])";
            }

            // Width and Height are null by default and are formatted as empty strings inside the
            // quotes.
            ControlEval(String.Format(xappSafeJs, iSelector, aCount, iOptions.HorizontalScroll.ToString().ToLower(), iOptions.MaxDataCache, iOptions.MaxDomCache, iOptions.Width, iOptions.Height, iOptions.ScrollDelay, Id));
        }

        private void OnGetData(IDictionary<string, string> aProperties)
        {
            // If an index fails to parse, TryParse sets it to 0 and the call continues.
            uint.TryParse(aProperties["startindex"], out iDataStartIndex);
            uint.TryParse(aProperties["endindex"], out iDataEndIndex);

            // The count passed is the end index minus the start index. Because the indices are
            // unsigned, an end below the start wraps around to a very large count; for example a
            // start of 5 and an end of 3 gives 4294967294.
            iHandler.Get(iDataStartIndex, iDataEndIndex - iDataStartIndex);

            if (iGetData != null)
            {
                iGetData(this, new EventArgs());
            }
        }

        /// <summary>The first index requested from the virtual handler when a get is called.</summary>
        public uint DataStartIndex { get { return iDataStartIndex; } }

        /// <summary>The last index requested from the virtual handler when a get is called.</summary>
        public uint DataEndIndex { get { return iDataEndIndex; } }

        /// <summary>Set a control at an index in the virtual list.</summary>
        /// <param name="aIndex">The index at which to set the control.</param>
        /// <param name="aControl">The control to be set.</param>
        public void Set(uint aIndex, IControl aControl)
        {
            // The control is remembered for disposal on Clear; setting the same index again adds
            // another entry rather than replacing the earlier one.
            iControls.Add(aControl);
            ControlEval(String.Format("{0}.data('ohj').setXappData({1}, {2});", iSelector, aIndex, aControl.Id));
        }

        /// <summary>Event fired when an item in the virtual list is selected.</summary>
        public event EventHandler<EventArgs> Vclick
        {
            add
            {
                if (iVclick == null)
                {
                    // The value reported is the text of the clicked list item.
                    ControlEval(String.Format("{0}.on('vclick','.ohjvirtuallist-listitem',function(e) {{ xappforms.tx('{1}', 'vclick', [['value',$(e.currentTarget).text()]]) }});", iSelector, Id));
                }
                iVclick += value;
            }
            remove
            {
                iVclick -= value;
                if (iVclick == null)
                {
                    ControlEval(String.Format("{0}.off('vclick');", iSelector));
                }
            }
        }

        /// <summary>Event fired when the virtual list requests data from its bound virtual handler.</summary>
        public event EventHandler<EventArgs> GetData
        {
            // GetData has no browser listener of its own, because the getdata callback is
            // installed when the list is created.
            add
            {
                iGetData += value;
            }
            remove
            {
                iGetData -= value;
            }
        }

        /// <summary>The Id of the selected item.</summary>
        public string Value
        {
            get
            {
                return iValue;
            }
        }

        /// <summary>
        /// These explicit interface implementations forward to the base Control members so the list
        /// satisfies IVirtualContainer.
        /// </summary>
        uint IBasicControl.FadeIn { get { return base.FadeIn; } set { base.FadeIn = value; } }
        uint IBasicControl.FadeOut { get { return base.FadeOut; } set { base.FadeOut = value; } }
        bool IBasicControl.Visible { get { return base.Visible; } set { base.Visible = value; } }
        bool IBasicControl.Disabled { get { return base.Disabled; } set { base.Disabled = value; } }
        void IBasicControl.AddClass(string[] aClasses) { base.AddClass(aClasses); }
        void IBasicControl.RemoveClass(string[] aClasses) { base.RemoveClass(aClasses); }
        string IControl.Id { get { return base.Id; } }
    }
}
