/*
 * Creates a div driven by the client ohjcolumnlayout widget and configured from
 * JColumnLayoutOptions through data- attributes. The server can trigger a layout refresh and
 * observe refreshes. RefreshUI asks the widget to lay out again, and the Refresh event reports
 * refreshes raised by the widget. Its client listener is attached on the first subscription and
 * removed after the last unsubscription.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    public class JColumnLayoutOptions
    {
        public JColumnLayoutOptions()
        {
            Margin = 10;
            Animate = true;
            Center = true;
            // -1 is passed through unchanged as data-colwidth; the client widget decides what it
            // means.
            ColWidth = -1;
        }
        public int Margin { get; set; }

        public bool Animate { get; set; }

        public bool Center { get; set; }

        public int ColWidth { get; set; }
    }

    public class JColumnLayout : JContainerControl, IControl
    {
        private EventHandler<EventArgs> iRefresh;
    
        /// <summary>
        /// Booleans are written as literal "true" or "false", because bool.ToString would give
        /// "True" or "False".
        /// </summary>
        internal JColumnLayout(IModuleControl aModuleControl, JColumnLayoutOptions aOptions)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjcolumnlayout' data-margin='{1}' data-animate='{2}' data-center='{3}' data-colwidth='{4}'></div>", aModuleControl.Id, aOptions.Margin, ((aOptions.Animate) ? "true" : "false"), ((aOptions.Center) ? "true" : "false"), aOptions.ColWidth)
        {
            // set up event handlers
            ControlRegisterEventHandler("refresh", OnRefresh);
        }

        #region JColumnLayout Members
        /// <summary>
        /// Re renders the UI
        /// </summary>
        /// <param name="aNoAnimate"></param>
        public void RefreshUI(bool aNoAnimate)
        {
            // aNoAnimate becomes a JavaScript boolean argument of the widget's refresh call.
            ControlEval(string.Format("{0}.data('ohj').refresh({1});", iSelector, ((aNoAnimate) ? "true" : "false")));
        }

        private void OnRefresh(IDictionary<string, string> aProperties)
        {
            if (iRefresh != null)
            {
                iRefresh(this, new EventArgs());
            }
        }

        /// <summary>
        /// Event raised from the UI
        /// </summary>
        public event EventHandler<EventArgs> Refresh
        {
            add
            {
                if (iRefresh == null)
                {
                    // The listener sends an empty property list, so OnRefresh receives no data and
                    // raises the event with empty EventArgs.
                    ControlEval(string.Format("{0}.on('refresh',function(event) {{ xappforms.tx('{1}', 'refresh',[]); }});", iSelector, Id));
                }
                iRefresh += value;
            }
            remove
            {
                iRefresh -= value;

                // Once no handlers remain, the client stops sending refresh messages, though
                // OnRefresh stays registered.
                if (iRefresh == null)
                {
                    ControlEval(string.Format("{0}.off('refresh');", iSelector));
                }
            }
        }
        #endregion
    }

}
