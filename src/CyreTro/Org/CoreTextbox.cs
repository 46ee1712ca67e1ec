/*
 * Wraps a text input whose value is mirrored on the server. Both constructors use Initialise,
 * which clears the cached text and stores the placeholder. It then registers handlers for 'enter'
 * and 'change' messages and makes a core call to register the textbox. Page messages update the
 * cached text before Enter or Change is raised. Setting Text from code sends the value to the
 * input and raises Change as well.
 */
using System;
using System.Collections.Generic;
using System.Net;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreTextbox : Control, ITextboxControl
    {
        /// <summary>
        /// Starts empty and is refreshed by each change or enter message and by the Text setter.
        /// </summary>
        private string iText;
        /// <summary>
        /// The empty string when the constructor without a placeholder is used.
        /// </summary>
        private string iPlaceholder;

        internal CoreTextbox(IModuleControl aModuleControl)
            : base(aModuleControl, "<input id='{0}' type='text'/>", aModuleControl.Id)
        {
            // No placeholder attribute is written, but Placeholder still returns the empty string
            // rather than null.
            Initialise(String.Empty);
        }

        /// <summary>
        /// The placeholder is HTML-encoded into its single-quoted attribute, so a quote in it stays
        /// text.
        /// </summary>
        internal CoreTextbox(IModuleControl aModuleControl, string aPlaceholder)
            : base(aModuleControl, "<input id='{0}' type='text' placeholder='{1}' />", aModuleControl.Id, WebUtility.HtmlEncode(aPlaceholder))
        {
            Initialise(aPlaceholder);
        }

        private void Initialise(string aPlaceHolder)
        {
            iText = String.Empty;
            iPlaceholder = aPlaceHolder;

            ControlRegisterEventHandler("enter", OnEnter);
            ControlRegisterEventHandler("change", OnChange);
            // Unlike CoreDropdown, which injects its own listener script, the page-side wiring
            // here is a named core call.
            ControlCoreCall("textbox$register");
        }  
      
        private void OnChange(IDictionary<string, string> aProperties)
        {
            iText = aProperties["value"];

            var handler = Change;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Enter also refreshes the cached text, so an Enter handler reads the value typed so far.
        /// </summary>
        private void OnEnter(IDictionary<string, string> aProperties)
        {
            iText = aProperties["value"];

            var handler = Enter;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #region ITextboxControl interface

        public event EventHandler<EventArgs> Change;

        public event EventHandler<EventArgs> Enter;

        public string Text
        {
            get { return iText; }
            set
            {
                // An unchanged value sends nothing and raises no event.
                if (iText != value)
                {
                    iText = value;
                    ControlSetValue(value);

                    // Change fires for code-driven edits too, so the event alone does not tell
                    // them apart from user edits.
                    var handler = Change;

                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public string Placeholder
        {
            get { return iPlaceholder; }
            set
            {
                iPlaceholder = value;
                // The attribute is sent on every set, even when the value is the same.
                ControlSetAttribute("placeholder", value);
            }
        }

        public void Focus()
        {
            ControlFocus();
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
