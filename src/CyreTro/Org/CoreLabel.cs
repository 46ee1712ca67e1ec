/*
 * Renders text in a span and keeps the last text on the server. Setting Text updates both the
 * cache and the span's text.
 */
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreLabel : Control, ILabelControl
    {
        /// <summary>
        /// Changed only by the Text setter, so it does not reflect edits made to the span by page
        /// script.
        /// </summary>
        private string iText;

        /// <summary>
        /// The first text goes straight into the markup's {1} slot; later changes go through
        /// ControlSetText.
        /// </summary>
        internal CoreLabel(IModuleControl aModuleControl, string aText)
            : base(aModuleControl, "<span id='{0}'>{1}</span>", aModuleControl.Id, aText)
        {
            iText = aText;
        }

        public string Text
        {
            get { return iText; }
            set
            {
                iText = value;
                ControlSetText(value);
            }
        }

        #region IControl interface

        /// <summary>
        /// These interface members map one-to-one onto the Control base's members.
        /// </summary>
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
