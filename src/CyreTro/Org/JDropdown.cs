/*
 * Drives a client drop-down list from a server-side list of strings. Setting Items sends the list
 * with each entry numbered by its position. The client reports a choice through the "change"
 * bridge added by the first Changed subscriber, and OnChanged stores the reported number and name
 * before raising Changed. SelectedValue and SelectedText let the server pick an entry by position
 * or by text, updating both stored fields and the client together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.Org 
{
    /// <summary>
    /// Defaults: the label reads "Select..." and is replaced by the chosen entry's text, the list
    /// is not full screen, and it opens downward.
    /// </summary>
    public class JDropdownOptions
    {
        private string iLabelText;
        private bool iSetLabelTextOnSelected;
        private bool iFullScreen;
        private string iDirection;
        
        public JDropdownOptions()
        {
            LabelText = "Select...";
            SetLabelTextOnSelected = true;
            FullScreen = false;
            Direction = "bottom";
        }

        public string LabelText { 
            get {
                return iLabelText;
            }
            set { 
                iLabelText = value;
            } 
        }

        public bool SetLabelTextOnSelected { 
            get {
                return iSetLabelTextOnSelected;
            }
            set { 
                iSetLabelTextOnSelected = value;
            } 
        }

        public bool FullScreen { 
            get {
                return iFullScreen;
            }
            set { 
                iFullScreen = value;
            } 
        }

        public string Direction { 
            get {
                return iDirection;
            }
            set { 
                iDirection = value;
            } 
        }
    }
    
    public class JDropdown : JControl
    {
        private EventHandler<EventArgs> iChanged;

        private JDropdownOptions iOptions;
        private List<String> iItems;
        /// <summary>
        /// With -1 and an empty text, no entry is selected until the client reports a change or a
        /// selection is set.
        /// </summary>
        private string iSelectedText = String.Empty;
        private int iSelectedValue = -1;
        
        /// <summary>
        /// LabelText is written as element content, and the booleans are lowered to "true" or
        /// "false" for the data attributes.
        /// </summary>
        internal JDropdown(IModuleControl aModuleControl, JDropdownOptions aOptions) : base(aModuleControl, "<div id='{0}' data-ohj='ohjdropdown' data-setlabelonselected='{1}' data-fullscreen='{2}' data-direction='{3}'><a><div class='ohjdropdown-label'>{4}</div><span class='ohjdropdown-caret'></span></a></div>", aModuleControl.Id, aOptions.SetLabelTextOnSelected.ToString().ToLower(), aOptions.FullScreen.ToString().ToLower(), aOptions.Direction, aOptions.LabelText) {
            iOptions = aOptions;
            
            ControlRegisterEventHandler("change", OnChanged);
        }

        private void OnChanged(IDictionary<string,string> aProperties)
        {
            // Empty values keep the previous state. int.TryParse sets its out value to 0 when it
            // fails, so a non-numeric value sets the selection to 0 rather than leaving it
            // unchanged.
            if (!string.IsNullOrEmpty(aProperties["value"])) {
                int.TryParse(aProperties["value"], out iSelectedValue);
            }
            if (!string.IsNullOrEmpty(aProperties["name"])) {
                iSelectedText = aProperties["name"];
            }
            if (iChanged != null)
                iChanged(this, new EventArgs());
        }
        
        public event EventHandler<EventArgs> Changed {
            add { 
                if(iChanged == null) {
                    ControlEval(string.Format("{0}.on('change',function(event,item,value,name) {{ xappforms.tx('{1}', 'change',[['value',value],['name',name]]); }});", iSelector, Id));
                }
                iChanged += value; 
            }
            remove { 
                iChanged -= value;
                if(iChanged == null) {
                    ControlEval(string.Format("{0}.off('change');", iSelector));
                }
            }
        }
        
        public List<String> Items  {
            get { 
                return iItems;
            }
            set {
                iItems = value;
                int counter = 0;
                // Values follow list position: ["Red", "Green", "Blue"] is sent as values 0, 1 and
                // 2, which lets SelectedValue index iItems directly. The counter is local to each
                // assignment, so every new list is numbered from 0.
                JsonArray xJson = new JsonArray(value.Select(item => 
                    {
                        JsonObject xItem = new JsonObject();
                        xItem.Add("value", counter++);
                        xItem.Add("name", item);
                        return xItem;
                    }
                    ));
                string xJsonString = xJson.Serialise();
                // The serialised array goes through EncodeJsonString before being inserted into
                // the setItems call.
                ControlEval(string.Format("{0}.data('ohj').setItems({1});", iSelector, xJsonString.EncodeJsonString()));
            }
        }
        
        public int SelectedValue {
            get {
                return iSelectedValue;
            }
            // Items must be set first and the value must be a valid index, since iItems[value]
            // throws otherwise. The text is taken from the list so the two fields stay in step.
            set {
                iSelectedValue = value;
                iSelectedText = iItems[iSelectedValue];
                ControlEval(string.Format("{0}.data('ohj').setValue('{1}',true);", iSelector, iSelectedValue));
            }
        }
        
        public string SelectedText {
            get {
                return iSelectedText;
            }
            // Searches Items in order with Equals and selects the first match; with ["Red",
            // "Green"], setting "Green" gives SelectedValue 1. If no entry matches, nothing
            // changes and nothing is sent.
            set {
                int xIndex = 0;
                foreach (var xItem in iItems) {
                    if(xItem.Equals(value)) {
                        iSelectedText = value;
                        iSelectedValue = xIndex;
                        ControlEval(string.Format("{0}.data('ohj').setValue('{1}',true);", iSelector, iSelectedValue));
                        break;
                    }
                    xIndex++;
                }
            }
        }
    }

}
