/*
 * Represents a span showing text, marked unselectable on the client. The text is cached on the
 * server, so reading it needs no round trip. Setting Text updates both the cache and the element.
 * The explicit interface members only forward to the Control base, so the label satisfies
 * ILabelControl through the base implementation.
 */
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class JLabel : Control, ILabelControl
    {
        private string iText;

        /// <summary>
        /// aText fills the span's content through the markup template; later changes go through
        /// ControlSetText instead.
        /// </summary>
        internal JLabel(IModuleControl aModuleControl, string aText) : base(aModuleControl, "<span id='{0}'>{1}</span>", aModuleControl.Id, aText)
        {
            iText = aText;
            ControlSetAttribute("unselectable", "on");
        }

        public string Text
        {
            get
            {
                return iText;
            }
            set
            {
                // The cache is written before the client call, so the getter always returns what
                // was last sent.
                iText = value;
                ControlSetText(value);
            }
        }

        #region IControl Members

        /// <summary>
        /// Forwards to the base Id, the id also used in the span's markup.
        /// </summary>
        string IControl.Id
        {
            get
            {
                return base.Id;
            }
        }
        #endregion

        #region IBasicControl Members
        uint IBasicControl.FadeIn
        {
            get
            {
                return base.FadeIn;
            }
            set
            {
                base.FadeIn = value;
            }
        }

        uint IBasicControl.FadeOut
        {
            get
            {
                return base.FadeOut;
            }
            set
            {
                base.FadeOut = value;
            }
        }

        bool IBasicControl.Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                base.Visible = value;
            }
        }

        bool IBasicControl.Disabled
        {
            get
            {
                return base.Disabled;
            }
            set
            {
                base.Disabled = value;
            }
        }

        void IBasicControl.AddClass(string[] aClasses)
        {
            base.AddClass(aClasses);
        }

        void IBasicControl.RemoveClass(string[] aClasses)
        {
            base.RemoveClass(aClasses);
        }
        #endregion
    }
}
