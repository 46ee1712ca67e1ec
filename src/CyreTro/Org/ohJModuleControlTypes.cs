using System;
using System.Collections.Generic;
using System.Text;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    /// <summary>Widget to represent a switch in a tab or column.</summary>
    public class JSwitch : JControl
    {
        /// <summary>
        /// Default labels used when the switch is created without explicit labels.
        /// </summary>
        private const string kDefaultOnLabel = "ON";
        private const string kDefaultOffLabel = "OFF";
        private bool iValue;
        private EventHandler<EventArgs> iToggle;
        private string iOnLabel;
        private string iOffLabel;

        ///<summary>Create an on-off style switch.</summary>
        /// <param name="aModuleControl">The control.</param>
        /// <param name="aValue">The initial state of the switch.</param>
        internal JSwitch(IModuleControl aModuleControl, bool aValue) : this(aModuleControl, aValue, kDefaultOnLabel, kDefaultOffLabel)
        {
        }

        ///<summary>Create an on-off style switch.</summary>
        /// <param name="aModuleControl">The control.</param>
        /// <param name="aValue">The initial state of the switch.</param>
        /// <param name="aOnLabel">The string used to label the on state of the switch.</param>
        /// <param name="aOffLabel">The string used to label the off state of the switch.</param>
        internal JSwitch(IModuleControl aModuleControl, bool aValue, string aOnLabel, string aOffLabel)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjswitch' data-state='{1}' data-onLabel='{2}' data-offLabel='{3}'></div>", aModuleControl.Id, aValue.ToString(), aOnLabel, aOffLabel)
        {
            iValue = aValue;
            iOnLabel = aOnLabel;
            iOffLabel = aOffLabel;

            // Handles toggle messages sent from the browser. They arrive only while at least one
            // Toggle subscriber exists, because only then is the browser listener attached.
            ControlRegisterEventHandler("toggle", OnToggle);
        }

        private static string JsString(string aValue)
        {
            if (aValue == null)
            {
                return String.Empty;
            }
            var sb = new StringBuilder(aValue.Length);
            foreach (var c in aValue)
            {
                if (c == '\\' || c == '\'' || c == '"' || c < ' ' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any value other than a case-insensitive "true", including an empty one, is read as off.
        /// The lookup throws if the "value" key is absent.
        /// </summary>
        private void OnToggle(IDictionary<string, string> aProperties)
        {
            iValue = (!String.IsNullOrEmpty(aProperties["value"]) && aProperties["value"].ToLower() == "true");
            if (iToggle != null)
            {
                iToggle(this, new EventArgs());
            }
        }

        /// <summary>Event fired when the switch is touched.</summary>
        public event EventHandler<EventArgs> Toggle
        {
            add
            {
                // The browser listener is attached only for the first subscriber, so the page
                // never sends duplicate toggle messages.
                if (iToggle == null)
                {
                    ControlEval(String.Format("{0}.on('toggle',function(event,val) {{ xappforms.tx('{1}', 'toggle', [['value',val.toString()]]); }});", iSelector, Id));
                }
                iToggle += value;
            }
            remove
            {
                iToggle -= value;
                // The browser listener is detached once the last subscriber is removed.
                if (iToggle == null)
                {
                    ControlEval(String.Format("{0}.off('toggle');", iSelector));
                }
            }
        }

        /// <summary>The state of the switch.</summary>
        public bool Value
        {
            get { return iValue; }
            set
            {
                iValue = value;
                // The second argument passed to setState is always true.
                ControlEval(String.Format("{0}.data('ohj').setState({1}, true);", iSelector, (value ? "true" : "false")));
            }
        }

        /// <summary>The on-state label of the switch.</summary>
        public string OnLabel
        {
            get { return iOnLabel; }
            set
            {
                iOnLabel = value;
                ControlEval(String.Format("{0}.data('ohj').setOnLabel('{1}');", iSelector, JsString(value)));
            }
        }

        /// <summary>The off-state label of the switch.</summary>
        public string OffLabel
        {
            get { return iOffLabel; }
            set
            {
                iOffLabel = value;
                ControlEval(String.Format("{0}.data('ohj').setOffLabel('{1}');", iSelector, JsString(value)));
            }
        }
    }

    /// <summary>Options to apply the creation of the textbox control.</summary>
    public class JTextboxOptions
    {
        /// <summary>Create a set of options for a textbox control.</summary>
        public JTextboxOptions()
        {
            // The button HTML defaults are entity-encoded because they are inserted into a
            // single-quoted attribute of the textbox markup.
            Placeholder = "[Enter text here]";
            OKButtonHtml = @"&lt;div class=&#39;ohjtextbox-ok btn&#39;&gt;&lt;i class=&#39;icon-ok&#39;&gt;&lt;/i&gt; OK&lt;/div&gt;";
            CancelButtonHtml = @"&lt;div class=&#39;ohjtextbox-cancel btn&#39;&gt;&lt;i class=&#39;icon-remove&#39; &gt;&lt;/i&gt; Cancel&lt;/div&gt;";

            CreateTextarea = false;
            Confirm = true;
            // Throttle defaults to 250 and is written into the data-thottle attribute of the
            // textbox element.
            Throttle = 250;
        }
        private string iPlaceholder;
        private string iOKButtonHtml;
        private string iCancelButtonHtml;
        private bool iCreateTextarea;
        private bool iConfirm;
        private int iThrottle;

        /// <summary>A string to place in waiting a value is set.</summary>
        public string Placeholder { get { return iPlaceholder; } set { iPlaceholder = value; } }

        /// <summary>HTML for an OK button.</summary>
        public string OKButtonHtml { get { return iOKButtonHtml; } set { iOKButtonHtml = value; } }

        /// <summary>HTML for a Cancel button.</summary>
        public string CancelButtonHtml { get { return iCancelButtonHtml; } set { iCancelButtonHtml = value; } }

        /// <summary>A flag indicating whether the control is a single line (default) or multi-line (textarea).</summary>
        public bool CreateTextarea { get { return iCreateTextarea; } set { iCreateTextarea = value; } }

        /// <summary>Create OK and Cancel buttons in the text box control.</summary>
        public bool Confirm { get { return iConfirm; } set { iConfirm = value; } }

        /// <summary>A throttle value for the textbox control.</summary>
        public int Throttle { get { return iThrottle; } set { iThrottle = value; } }
    }

    /// <summary>Widget to represent a textbox control in a tab or column.</summary>
    public class JTextbox : JControl, ITextboxControl
    {
        private string iText;
        private string iPlaceholder;
        private EventHandler<EventArgs> iChange;
        private EventHandler<EventArgs> iThrottledChange;
        private EventHandler<EventArgs> iEnter;
        private Func<string, bool> iValidationFunction;
        private bool iValid = true;

        /// <summary>Create an instance of a textbox control</summary>
        /// <param name="aModuleControl">The module.</param>
        /// <param name="aOptions">The options to use to initialize the control.</param>
        internal JTextbox(IModuleControl aModuleControl, JTextboxOptions aOptions) : base(aModuleControl, "<div id='{0}' data-ohj='ohjtextbox' data-placeholder='{1}' data-okbutton='{2}' data-cancelbutton='{3}' data-type='{4}' data-confirm='{5}' data-thottle='{6}' />", aModuleControl.Id, aOptions.Placeholder, aOptions.OKButtonHtml, aOptions.CancelButtonHtml, (aOptions.CreateTextarea ? "textarea" : "input"), aOptions.Confirm.ToString().ToLower(), aOptions.Throttle)
        {
            Initialise(aOptions);
        }

        private void Initialise(JTextboxOptions aOptions)
        {
            // The server-side text starts empty no matter what the page shows.
            iText = String.Empty; //*All* virtual controls *must* be initialised with empty text, putting string.empty in constructor does not have desired effect.
            iPlaceholder = aOptions.Placeholder;

            // All three event names are registered here, but messages for each arrive only after
            // its browser listener has been attached by subscribing to the matching event.
            ControlRegisterEventHandler("ohjtextboxenter", OnEnter);
            ControlRegisterEventHandler("ohjtextboxchange", OnChange);
            ControlRegisterEventHandler("ohjtextboxthrottledchange", OnThrottledChange);
        }

        private static string JsString(string aValue)
        {
            if (aValue == null)
            {
                return String.Empty;
            }
            var sb = new StringBuilder(aValue.Length);
            foreach (var c in aValue)
            {
                if (c == '\\' || c == '\'' || c == '"' || c < ' ' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private void OnChange(IDictionary<string, string> aProperties)
        {
            // All three browser events overwrite the cached text with the browser's value before
            // any handler runs.
            iText = aProperties["value"];
            if (iChange != null)
            {
                iChange(this, EventArgs.Empty);
            }
        }

        private void OnEnter(IDictionary<string, string> aProperties)
        {
            iText = aProperties["value"];
            if (iEnter != null)
            {
                iEnter(this, EventArgs.Empty);
            }
        }

        private void OnThrottledChange(IDictionary<string, string> aProperties)
        {
            iText = aProperties["value"];
            if (iThrottledChange != null)
            {
                iThrottledChange(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sends setValid to the page only when validity has changed, unless aForce is set. With no
        /// validation function the text always counts as valid.
        /// </summary>
        private void Validate(bool aForce)
        {
            var valid = ((iValidationFunction == null) || iValidationFunction(iText));

            if ((valid != iValid) || aForce)
            {
                iValid = valid;
                DoAction("setValid", (iValid ? "true" : "false"));
            }
        }

        /// <summary>A validation function.</summary>
        public Func<string, bool> ValidationFunction
        {
            set
            {
                // ChangeValidate is subscribed only when a function is first set and removed only
                // when the function is cleared, so replacing one function with another never
                // subscribes it twice.
                if (value != null && iValidationFunction == null)
                {
                    Change += ChangeValidate;
                }
                else if (value == null && iValidationFunction != null)
                {
                    Change -= ChangeValidate;
                }

                iValidationFunction = value;
                // Runs a validation right away so the page reflects the new function at once.
                Validate(false);
            }
        }

        private void ChangeValidate(object sender, EventArgs args)
        {
            Validate(false);
        }

        /// <summary>Event is raised whenever the value in the box changes.</summary>
        public event EventHandler<EventArgs> Change
        {
            add
            {
                if (iChange == null)
                {
                    ControlEval(String.Format("{0}.on('ohjtextboxchange',function(event, val) {{ xappforms.tx('{1}', 'ohjtextboxchange',[['value', val]]); }});", iSelector, Id));
                }
                iChange += value;
            }
            remove
            {
                iChange -= value;
                if (iChange == null)
                {
                    ControlEval(String.Format("{0}.off('ohjtextboxchange');", iSelector));
                }
            }
        }

        /// <summary>Event is raised when the Enter button is pressed while the value in the box has chagned.</summary>
        public event EventHandler<EventArgs> Enter
        {
            add
            {
                if (iEnter == null)
                {
                    ControlEval(String.Format("{0}.on('ohjtextboxenter',function(event, val) {{ xappforms.tx('{1}', 'ohjtextboxenter',[['value', val]]); }});", iSelector, Id));
                }
                iEnter += value;
            }
            remove
            {
                iEnter -= value;
                if (iEnter == null)
                {
                    ControlEval(String.Format("{0}.off('ohjtextboxenter');", iSelector));
                }
            }
        }

        /// <summary>Event is raised when the value in the box changes, but with a throttling mechanism applied.</summary>
        public event EventHandler<EventArgs> ThrottledChange
        {
            add
            {
                if (iThrottledChange == null)
                {
                    ControlEval(String.Format("{0}.on('ohjtextboxthrottledchange',function(event, val) {{ xappforms.tx('{1}', 'ohjtextboxthrottledchange',[['value', val]]); }});", iSelector, Id));
                }
                iThrottledChange += value;
            }
            remove
            {
                iThrottledChange -= value;
                if (iThrottledChange == null)
                {
                    ControlEval(String.Format("{0}.off('ohjtextboxthrottledchange');", iSelector));
                }
            }
        }

        /// <summary>The text in the box.</summary>
        public string Text
        {
            get { return iText; }
            set
            {
                // Setting the same text again does nothing. A value rejected by the validation
                // function throws, and the stored text is left as it was.
                if (iText != value)
                {
                    if (iValidationFunction != null && !iValidationFunction(value))
                    {
                        throw (new ApplicationException("Invalid text"));
                    }

                    iText = value;
                    // The text is escaped with JsString because it is placed inside a
                    // single-quoted JavaScript string.
                    DoAction("setText", String.Format("'{0}'", JsString(value)));
                    Validate(false);
                    if (iChange != null)
                    {
                        // Change is raised for a server-side set as well, which also triggers the
                        // validation hook when one is installed.
                        iChange(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>Called immediately after Disabled is first set.</summary>
        protected override void OnDisabledChanged()
        {
            // The enable or disable action is pushed before the base class handles the change.
            if (iDisabled)
            {
                DoAction("disable");
            }
            else
            {
                DoAction("enable");
            }
            base.OnDisabledChanged();
        }

        /// <summary>The placeholder string.</summary>
        public string Placeholder
        {
            get { return iPlaceholder; }
            set
            {
                iPlaceholder = value;
                DoAction("setPlaceholder", String.Format("'{0}'", JsString(iPlaceholder)));
            }
        }

        /// <summary>Bind focus to the textbox control.</summary>
        public void Focus()
        {
            ControlFocus();
        }
    }
}
