/*
 * Keeps a select element in step with a server copy of key and display-text pairs, and reports the
 * user's choice back. The constructor copies the pairs and pushes them as options. It then
 * registers a 'change' handler and injects script that sends the selected key. OnChange stores
 * that key in Value before raising Change, so handlers read the new choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreDropdown : Control, IDropdownControl
    {
        /// <summary>
        /// Private copy, so later changes to the caller's dictionary do not alter the options.
        /// </summary>
        private readonly Dictionary<string, string> iValues;
        /// <summary>
        /// Null until the first change message arrives; the constructor does not set it.
        /// </summary>
        private string iValue;

        internal CoreDropdown(IModuleControl aModuleControl, IDictionary<string, string> aValues)
            : base(aModuleControl, "<select id='{0}' />", aModuleControl.Id)
        {
            iValues = new Dictionary<string, string>(aValues);
            UpdateValues();

            // The page reports the chosen key as "value".
            ControlRegisterEventHandler("change", OnChange);
            // Doubled braces are String.Format escapes for the script's own braces; {0} is the
            // selector and {1} the id that routes the message back here.
            ControlEval(string.Format("{0}.on('change',function(){{xappforms.tx('{1}','change',[['value',$(this).val()]]);}});", iSelector, Id));
        }

        /// <summary>
        /// Each entry becomes a two-item array of key then display text; for {"a":"Apple"} that
        /// gives [["a","Apple"]], sent to the page as the select's options.
        /// </summary>
        private void UpdateValues()
        {
            JsonArray values = new JsonArray(
                iValues.Select(
                    kvp =>
                    {
                        JsonArray jsonValue = new JsonArray();
                        jsonValue.Add(kvp.Key);
                        jsonValue.Add(new JsonString(kvp.Value));
                        return jsonValue;
                    }));
            // Clears any existing options, then appends one option per pair, with the value taken
            // from v[0] and the visible text from v[1].
            ControlEval(string.Format("{0}.empty().append($.map({1},function(v){{return $('<option/>').val(v[0]).text(v[1]);}}));", iSelector, values.Serialise()));
        }

        private void OnChange(IDictionary<string, string> aProperties)
        {
            // Expects the 'value' entry sent by the script injected in the constructor.
            iValue = aProperties["value"];

            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            var handler = Change;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #region IDropdownControl interface

        public event EventHandler<EventArgs> Change;

        public string Value
        {
            get { return iValue; }
        }

        #endregion

        #region IControl interface

        string IControl.Id
        {
            get { return Id; }
        }

        #endregion

        #region IBasicControl interface

        uint IBasicControl.FadeIn
        {
            get { return FadeIn; }
            set { FadeIn = value; }
        }

        uint IBasicControl.FadeOut
        {
            get { return FadeOut; }
            set { FadeOut = value; }
        }

        bool IBasicControl.Visible
        {
            get { return Visible; }
            set { Visible = value; }
        }

        bool IBasicControl.Disabled
        {
            get { return Disabled; }
            set { Disabled = value; }
        }

        void IBasicControl.AddClass(string[] aClasses)
        {
            AddClass(aClasses);
        }

        void IBasicControl.RemoveClass(string[] aClasses)
        {
            RemoveClass(aClasses);
        }

        #endregion
    }
}
