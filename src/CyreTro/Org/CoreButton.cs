/*
 * Renders a div with class 'button' that shows text and passes the shared control interface
 * members to the ClickableControl base. The text is cached on the server so reading it needs no
 * round trip, and setting it pushes the new text to the element.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreButton : ClickableControl, IButtonControl
    {
        /// <summary>
        /// Changed only by the constructor and the Text setter; the page's text is never read back.
        /// </summary>
        private string iText;

        internal CoreButton(IModuleControl aModuleControl, string aText)
            : base(aModuleControl, "<div id='{0}' class='button'>{1}</div>", aModuleControl.Id, aText)
        {
            iText = aText;
        }

        public string Text
        {
            get { return iText; }
            set
            {
                iText = value;
                // Sent on every set, even when the text is unchanged, unlike the checked setters
                // in CoreLink and CoreTextbox.
                ControlSetText(value);
            }
        }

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

        #region IClickableControl interface

        /// <summary>
        /// Exposes the base class's Click event under the IClickableControl interface.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click
        {
            add { Click += value; }
            remove { Click -= value; }
        }

        #endregion
    }
}
