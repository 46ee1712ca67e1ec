/*
 * Wraps a clickable client element whose markup is the given contents, and forwards its "vclick"
 * events to server-side Vclick handlers.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class JButton : JControl
    {
        private EventHandler<EventArgs> iVclick;
        
        internal JButton(IModuleControl aModuleControl, string aContents) : base(aModuleControl, "<div id='{0}' data-ohj='ohjbutton'>{1}</div>", aModuleControl.Id, aContents) {
            ControlRegisterEventHandler("vclick", OnVclick);
        }

        private void OnVclick(IDictionary<string,string> aProperties)
        {
            if (iVclick != null)
                iVclick(this, new EventArgs());
        }
        
        /// <summary>
        /// The client listener is attached on the first subscription and removed after the last
        /// one. It sends an empty property list to the server and passes the browser event to
        /// $.fn.stopEvent.
        /// </summary>
        public event EventHandler<EventArgs> Vclick {
            add { 
                if(iVclick == null) {
                    ControlEval(string.Format("{0}.on('vclick',function(e) {{ xappforms.tx('{1}', 'vclick',[]); $.fn.stopEvent(e); }}); ", iSelector, Id));
                }
                iVclick += value; 
            }
            remove { 
                iVclick -= value;
                if(iVclick == null) {
                    ControlEval(string.Format("{0}.off('vclick');", iSelector));
                }
            }
        }
    }

}
