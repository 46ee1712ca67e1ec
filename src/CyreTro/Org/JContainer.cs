/*
 * Wraps an empty div, given the module control's id, as a container that turns client vclick
 * events into a .NET Vclick event. The constructor routes incoming vclick messages to OnVclick.
 * The event accessors attach the client listener when the first handler subscribes and detach it
 * once the last handler leaves, so the browser only sends vclick while someone is listening.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    public class JContainer : JContainerControl
    {
        private EventHandler<EventArgs> iVclick;

        public JContainer(IModuleControl aModuleControl)
            : base(aModuleControl, "<div id='{0}'></div>", aModuleControl.Id)
        {
            ControlRegisterEventHandler("vclick", OnVclick);
        }

        private void OnVclick(IDictionary<string, string> aProperties)
        {
            if (iVclick != null)
            {
                iVclick(this, new EventArgs());
            }
        }

        public event EventHandler<EventArgs> Vclick
        {
            add
            {
                if (iVclick == null)
                {
                    ControlEval(string.Format("{0}.on('vclick',function(event) {{ xappforms.tx('{1}', 'vclick',[]); }});", iSelector, Id));
                }
                iVclick += value;
            }
            remove
            {
                iVclick -= value;

                if (iVclick == null)
                {
                    ControlEval(string.Format("{0}.off('vclick');", iSelector));
                }
            }
        }
    }
}
