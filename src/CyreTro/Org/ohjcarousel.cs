using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    /// <summary>
    /// Defaults for a carousel. Empty selectors are written into the markup as empty attributes.
    /// </summary>
    public class JCarouselOptions
    {
        public JCarouselOptions()
        {
            Speed = 300;
            StartIndex = 0;
            MouseSwipeable = false;
            PrevBtnSelector = string.Empty;
            NextBtnSelector = string.Empty;
            IndicatorSelector = string.Empty;
        }

        /// <summary>
        /// Speed of transition between pages in ms
        /// </summary>
        public int Speed { get; set; }

        /// <summary>
        /// Index of the starting page
        /// </summary>
        public int StartIndex { get; set; }

        /// <summary>
        /// Is the carousel mouse swipeable?
        /// </summary>
        public bool MouseSwipeable { get; set; }

        /// <summary>
        /// jQuery selector linking elements that act as previous buttons
        /// </summary>
        public string PrevBtnSelector { get; set; }

        /// <summary>
        /// jQuery selector linking elements that act as next buttons
        /// </summary>
        public string NextBtnSelector { get; set; }

        /// <summary>
        /// jQuery selector linking elements that act as page indicators
        /// </summary>
        public string IndicatorSelector { get; set; }
    }

    /// <summary>
    /// Page carousel. Index tracks the page number most recently reported by either a beforechange
    /// or a change event.
    /// </summary>
    public class JCarousel : JContainerControl, IControl
    {
        EventHandler<EventArgs> iChange, iBeforeChange;
        private int iIndex;

        internal JCarousel(IModuleControl aModuleControl, JCarouselOptions aOptions)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjcarousel' data-speed='{1}' data-startindex='{2}' data-mouseswipeable='{3}' data-prevbtnselector='{4}' data-nextbtnselector='{5}' data-indicatorselector='{6}'></div>", aModuleControl.Id, aOptions.Speed, aOptions.StartIndex, ((aOptions.MouseSwipeable) ? "true" : "false"), aOptions.PrevBtnSelector, aOptions.NextBtnSelector, aOptions.IndicatorSelector)
        {
            // set up event handlers
            ControlRegisterEventHandler("change", OnChange);
            ControlRegisterEventHandler("beforechange", OnBeforeChange);
        }

        private void OnChange(IDictionary<string, string> aProperties)
        {
            int index;
            if (!string.IsNullOrEmpty(aProperties["index"]) && int.TryParse(aProperties["index"], out index))
            {
                iIndex = index;
            }

            if (iChange != null)
            {
                iChange(this, new EventArgs());
            }
        }

        private void OnBeforeChange(IDictionary<string, string> aProperties)
        {
            int index;
            // Before a change completes, Index already holds the index sent with beforechange, so
            // handlers see that value. An empty or unparsable index leaves Index unchanged.
            if (!string.IsNullOrEmpty(aProperties["index"]) && int.TryParse(aProperties["index"], out index))
            {
                iIndex = index;
            }

            if (iBeforeChange != null)
            {
                iBeforeChange(this, new EventArgs());
            }
        }

        /// <summary>
        /// Event raised from the UI when completed transition between pages
        /// </summary>
        public event EventHandler<EventArgs> Change
        {
            add
            {
                if (iChange == null)
                {
                    // The client handler receives the element and the index and forwards only the
                    // index to this side.
                    ControlEval(string.Format("{0}.on('change',function(event,element,index) {{ xappforms.tx('{1}', 'change',[['index',index]]); }});", iSelector, Id));
                }
                iChange += value;
            }
            remove
            {
                iChange -= value;

                if (iChange == null)
                {
                    ControlEval(string.Format("{0}.off('change');", iSelector));
                }
            }
        }

        /// <summary>
        /// Event raised from the UI just before the transition between pages
        /// </summary>
        public event EventHandler<EventArgs> BeforeChange
        {
            add
            {
                if (iBeforeChange == null)
                {
                    ControlEval(string.Format("{0}.on('beforechange',function(event,element,index) {{ xappforms.tx('{1}', 'beforechange',[['index',index]]); }});", iSelector, Id));
                }
                iBeforeChange += value;
            }
            remove
            {
                iBeforeChange -= value;

                if (iBeforeChange == null)
                {
                    ControlEval(string.Format("{0}.off('beforechange');", iSelector));
                }
            }
        }

        #region JCarousel Members
        /// <summary>
        /// The index of the carousel page last shown
        /// </summary>
        public int Index
        {
            // This is only updated while a Change or BeforeChange handler is attached, because
            // otherwise the client sends neither event. Until then it reads 0, even when
            // StartIndex is set to something else.
            get
            {
                return iIndex;
            }
        }

        /// <summary>
        /// Show the next page of the carousel
        /// </summary>
        public void Next()
        {
            // Next and Prev only ask the client to move; Index changes later, when the client
            // reports back.
            ControlEval(string.Format("{0}.data('ohj').next();", iSelector));
        }

        /// <summary>
        /// Show the previous page of the carousel
        /// </summary>
        public void Prev()
        {
            ControlEval(string.Format("{0}.data('ohj').prev();", iSelector));
        }
        #endregion
    }
}
