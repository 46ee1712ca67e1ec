/*
 * Shows a picture as the CSS background of a div that can also hold child controls. The server
 * keeps the current URI, and setting it rewrites the element's style attribute in the page.
 * Adding, inserting, moving and removing children, and the interface members, all forward to the
 * ContainerControl base.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreBackgroundImage : ContainerControl, IImageControl
    {
        /// <summary>
        /// Last URI given, returned by Uri without asking the page.
        /// </summary>
        private string iUri;

        internal CoreBackgroundImage(IModuleControl aModuleControl, string aUri)
            : base(aModuleControl, "<div id='{0}' style='background-image:url({1})' />", aModuleControl.Id, aUri)
        {
            iUri = aUri;
        }

        public string Uri
        {
            get { return iUri; }
            set
            {
                iUri = value;
                // The whole style attribute is replaced, so any other inline style on this element
                // is lost; for "a.png" it becomes background-image:url(a.png).
                ControlSetAttribute("style", String.Format("background-image:url({0})", value));
            }
        }

        public void Clear()
        {
            ControlClear();
        }

        public void Add(IControl aControl)
        {
            ControlAdd(aControl);
        }

        public void Insert(IControl aControl, uint aIndex)
        {
            ControlInsert(aControl, aIndex);
        }

        public void Move(uint aFrom, uint aTo)
        {
            ControlMove(aFrom, aTo);
        }

        public void Remove(uint aIndex)
        {
            ControlRemove(aIndex);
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

        /// <summary>
        /// Explicit implementation that exposes the base class's Click event through an
        /// IClickableControl reference.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click
        {
            add { Click += value; }
            remove { Click -= value; }
        }
    }
}
