/*
 * Base for single-element plugin controls. The constructor builds the element from a prototype and
 * at once asks the client to decorate it. DoAction then calls methods on the plugin instance
 * stored in the element's 'ohj' data. The IBasicControl and IControl members forward explicitly to
 * Control.
 */
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class JControl : Control, IControl, IBasicControl
    {
        internal JControl(IModuleControl aModuleControl, string aPrototype, params object[] aParams) : base(aModuleControl, aPrototype, aParams) {
            ControlEval(string.Format("{0}.decoratePlugin()", iSelector));
        }
        
        /// <summary>
        /// Parameters are joined with commas and inserted as raw script, so each must already be a
        /// JavaScript expression; wrap strings with StringVal. For example, DoAction("open")
        /// produces .data('ohj').open(); after the selector, and null parameters give an empty
        /// argument list.
        /// </summary>
        public void DoAction(string aAction, params string[] aParameters)
        {
            ControlEval(string.Format("{0}.data('ohj').{1}({2});", iSelector, aAction, aParameters != null ? string.Join(",", aParameters) : string.Empty));
        }
        
        /// <summary>
        /// Returns the EncodeJsonString form of the value, for use as a DoAction argument.
        /// </summary>
        public string StringVal(string aVal)
        {
            return aVal.EncodeJsonString();
        }

        uint IBasicControl.FadeIn {
            get {
                return base.FadeIn;
            }
            set {
                base.FadeIn = value;
            }
        }

        uint IBasicControl.FadeOut {
            get {
                return base.FadeOut;
            }
            set {
                base.FadeOut = value;
            }
        }

        bool IBasicControl.Visible {
            get {
                return base.Visible;
            }
            set {
                base.Visible = value;
            }
        }

        bool IBasicControl.Disabled {
            get {
                return base.Disabled;
            }
            set {
                base.Disabled = value;
            }
        }
        
        void IBasicControl.AddClass(string[] aClasses) {
            base.AddClass(aClasses);
        }
        
        void IBasicControl.RemoveClass(string[] aClasses) {
            base.RemoveClass(aClasses);
        }

        string IControl.Id {
            get {
                return base.Id;
            }
        }
    }
}
