/*
 * Creates a div driven by the client ohjholdbutton widget, which repeatedly raises change while
 * the button is held. The delay and the initial disabled state go into data- attributes. Server
 * calls such as StopHold, DisableHold and EnableHold go to the widget through DoAction. Each
 * repeat travels back as a change message to OnChange, which raises the Change event. The client
 * listener exists only while Change has subscribers.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    public class JHoldButtonOptions
    {
        public JHoldButtonOptions()
        {
            Disabled = false;
            // Default of 300 is passed unchanged as data-delay for the widget to use.
            Delay = 300;
        }

        public bool Disabled { get; set; }

        public int Delay { get; set; }
    }

    /// <summary>
    /// A button control which repeats an event while being held down
    /// </summary>
    public class JHoldButton : JControl
    {
        private EventHandler<EventArgs> iChange;

        /// <summary>
        /// aContents is placed inside the div through the markup template, so it becomes the
        /// button's inner markup.
        /// </summary>
        internal JHoldButton(IModuleControl aModuleControl, JHoldButtonOptions aOptions, string aContents)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjholdbutton' data-isdisabled='{1}' data-delay='{2}'>{3}</div>", aModuleControl.Id, ((aOptions.Disabled) ? "true" : "false"), aOptions.Delay, aContents)
        {
            // set up event handlers
            ControlRegisterEventHandler("change", OnChange);
        }

        #region JHoldButton Members
        /// <summary>
        /// Stops a current hold event.  Useful when disabling or removing the button
        /// </summary>
        public void StopHold()
        {
            // Passes no arguments; the widget's stopHold action ends a hold already in progress.
            DoAction("stopHold", null); 
        }

        public void DisableHold()
        {
            DoAction("disableHold", null);
        }

        public void EnableHold()
        {
            DoAction("enableHold", null);
        }

        private void OnChange(IDictionary<string, string> aProperties)
        {
            if (iChange != null)
            {
                iChange(this, new EventArgs());
            }
        }

        /// <summary>
        /// Event raised when the repeat event occurs
        /// </summary>
        public event EventHandler<EventArgs> Change
        {
            add
            {
                if (iChange == null)
                {
                    // stopPropagation keeps each repeated change from bubbling to ancestor
                    // elements that may also listen for change.
                    ControlEval(string.Format("{0}.on('change',function(e) {{ xappforms.tx('{1}', 'change',[]); e.stopPropagation(); }});", iSelector, Id));
                }
                iChange += value;
            }
            remove
            {
                iChange -= value;

                // Detaching when the last handler leaves stops the repeats from being sent to the
                // server at all.
                if (iChange == null)
                {
                    ControlEval(string.Format("{0}.off('change');", iSelector));
                }
            }
        }
        #endregion
    }
}
