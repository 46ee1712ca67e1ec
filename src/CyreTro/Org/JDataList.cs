/*
 * Connects a server-side list to the client ohjdatalist widget, which asks the server for content
 * by index range. The constructor writes the options into data- attributes and forwards scrollend
 * positions. ContentsChanged must be called to create the widget the first time and to refresh its
 * item count afterwards. When the widget wants a range, OnGetData stores the requested indices,
 * direction and width, then raises GetData; a subscriber reads those properties and answers with
 * Set for each index. Controls passed to Set belong to the list, which disposes them when contents
 * change or the list is disposed.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    public class JDataList : Control, IVirtualContainer
    {
        /// <summary>
        /// Range last requested by the client, read by GetData subscribers through DataStartIndex
        /// and DataEndIndex; either becomes 0 when the client value does not parse.
        /// </summary>
        private uint iDataStartIndex;
        private uint iDataEndIndex;
        private int iWidth;
        /// <summary>
        /// Whole items that fit across the list width; recomputed on each getdata only while
        /// ItemWidth is positive.
        /// </summary>
        private int iItemsPerIndex;
        private int iScrollPosition;
        EventHandler<EventArgs> iGetData;
        IVirtualHandler iHandler;
        bool iInitialized;
        JDataListOptions iOptions;
        /// <summary>
        /// Controls handed in through Set; they are disposed by ClearControls on every
        /// ContentsChanged and on Dispose.
        /// </summary>
        List<IControl> iControls;
        bool iForward;

        internal JDataList(IModuleControl aModuleControl, JDataListOptions aOptions)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjdatalist' data-height='{1}' data-itemheight='{2}' data-itemcount='{3}' data-rendertimer='{4}' data-itemwidth='{5}' data-scrollthrottle='{6}' data-lookahead='{7}' data-listitemcssclass='{8}'></div>", aModuleControl.Id, aOptions.Height, aOptions.ItemHeight, aOptions.ItemCount, aOptions.RenderTimer, aOptions.ItemWidth, aOptions.ScrollThrottle, aOptions.LookAhead, aOptions.ListItemCssClass)
        {
            iOptions = aOptions;
            iScrollPosition = 0;
            ControlRegisterEventHandler("getdata", OnGetData);
            ControlRegisterEventHandler("scrollend", OnScrollEnd);
            // The scrollend listener is attached here, before the widget exists, so ScrollPosition
            // follows scrolling from the first call to ContentsChanged onward.
            ControlEval(string.Format("{0}.on('scrollend',function(e, x,y) {{ xappforms.tx('{1}', 'scrollend',[['x', x],['y', y]]); }});", iSelector, Id));
            iControls = new List<IControl>();
        }

        /// <summary>
        /// Call after the data behind the list changes. The first call creates the client widget
        /// with a getdata callback, and later calls make it refresh with aCount items. Either way
        /// the controls from earlier Set calls are disposed first, so subscribers must supply fresh
        /// ones.
        /// </summary>
        public void ContentsChanged(uint aCount)
        {
            ClearControls();
            string js = string.Empty;
            if (!iInitialized)
            {
                iInitialized = true;
                // The getdata callback defers its message with setTimeout 0 so it runs after the
                // widget's current work, and it sends the element's outer width so the server can
                // compute ItemsPerIndex.
                js = "{0}.ohjdatalist({{extend:ohjui.ohjxappdatalist, getdata:function(startIndex, endIndex, forward) {{ setTimeout(function() {{ xappforms.tx('{1}', 'getdata', [['startindex',startIndex.toString()],['endindex',endIndex.toString()],['forward',forward.toString()],['width',{0}.outerWidth()]]); }},0); }}}});";
                ControlEval(string.Format(js, iSelector, Id));
            }
            else
            {
                js = "{0}.data('ohj').refresh({1})";
                ControlEval(string.Format(js, iSelector, aCount));
            }
        }

        public void Bind(IVirtualHandler aVirtualHandler)
        {
            iHandler = aVirtualHandler;
        }

        public override void Dispose()
        {
            // Disposes the controls given to Set before the list itself.
            ClearControls();
            base.Dispose();
        }

        private void ClearControls()
        {
            foreach (IControl control in iControls)
            {
                control.Dispose();
            }
            iControls.Clear();
        }

        /// <summary>
        /// Stores the request before raising GetData, so subscribers read DataStartIndex,
        /// DataEndIndex, Forward and ItemsPerIndex as they stand for this request.
        /// </summary>
        private void OnGetData(IDictionary<string, string> aProperties)
        {
            uint.TryParse(aProperties["startindex"], out iDataStartIndex);
            uint.TryParse(aProperties["endindex"], out iDataEndIndex);
            int.TryParse(aProperties["width"], out iWidth);
            // Only the exact string "true" counts as forward, which matches JavaScript's lowercase
            // toString of a boolean.
            iForward = aProperties["forward"].ToString() == "true";

            if (iOptions.ItemWidth > 0)
            {
                // Integer division drops partial items: a width of 1000 with ItemWidth 240 gives
                // 4. With ItemWidth 0, the default, the previous value is kept (0 at first), so
                // there is no division by zero.
                iItemsPerIndex = iWidth / iOptions.ItemWidth;
            }
            
            if (iGetData != null)
            {
                iGetData(this, new EventArgs());
            }
        }

        private void OnScrollEnd(IDictionary<string, string> aProperties)
        {
            // An empty y keeps the last known position; a non-numeric y sets it to 0, because
            // TryParse writes 0 on failure.
            if (!string.IsNullOrEmpty(aProperties["y"]))
            {
                int.TryParse(aProperties["y"], out iScrollPosition);
            }
        }

        public uint DataStartIndex
        {
            get
            {
                return iDataStartIndex;
            }
        }

        public int ItemsPerIndex
        {
            get
            {
                return iItemsPerIndex;
            }
        }

        public uint DataEndIndex
        {
            get
            {
                return iDataEndIndex;
            }
        }

        public bool Forward
        {
            get
            {
                return iForward;
            }
        }

        public int ScrollPosition
        {
            get
            {
                return iScrollPosition;
            }
            set
            {
                // Only the client is told; the getter keeps its old value until the next scrollend
                // reports the new position.
                ControlEval(string.Format("{0}.data('ohj').setScrollPosition({1});", iSelector, value));
            }
        }

        /// <summary>
        /// Keeps aControl for later disposal and passes its id to the widget's setXappData for slot
        /// aIndex.
        /// </summary>
        public void Set(uint aIndex, IControl aControl)
        {
            iControls.Add(aControl);
            ControlEval(string.Format("{0}.data('ohj').setXappData({1}, {2});", iSelector, aIndex, aControl.Id));
        }

        public event EventHandler<EventArgs> GetData
        {
            add
            {
                iGetData += value;
            }
            remove
            {
                iGetData -= value;
            }
        }

        #region IBasicControl Members
        /// <summary>
        /// These explicit interface members forward unchanged to the Control base members.
        /// </summary>
        uint IBasicControl.FadeIn
        {
            get
            {
                return base.FadeIn;
            }
            set
            {
                base.FadeIn = value;
            }
        }

        uint IBasicControl.FadeOut
        {
            get
            {
                return base.FadeOut;
            }
            set
            {
                base.FadeOut = value;
            }
        }

        bool IBasicControl.Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                base.Visible = value;
            }
        }

        bool IBasicControl.Disabled
        {
            get
            {
                return base.Disabled;
            }
            set
            {
                base.Disabled = value;
            }
        }

        void IBasicControl.AddClass(string[] aClasses)
        {
            base.AddClass(aClasses);
        }

        void IBasicControl.RemoveClass(string[] aClasses)
        {
            base.RemoveClass(aClasses);
        }
        #endregion

        #region IControl Members

        string IControl.Id
        {
            get
            {
                return base.Id;
            }
        }
        #endregion
    }
}
