/*
 * Renders a clickable img and keeps its source URI on the server. Setting Uri updates both the
 * cached value and the element's src attribute.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreImage : ClickableControl, IImageControl
    {
        /// <summary>
        /// Cached copy of src, returned by Uri without a round trip.
        /// </summary>
        private string iUri;

        /// <summary>
        /// onmousedown returning false stops the browser's default mouse-down action on the image,
        /// such as starting a drag.
        /// </summary>
        internal CoreImage(IModuleControl aModuleControl, string aUri)
            : base(aModuleControl, "<img id='{0}' src={1} onmousedown='return false' />", aModuleControl.Id, aUri)
        {
            iUri = aUri;
        }

        public string Uri
        {
            get { return iUri; }
            set
            {
                iUri = value;
                ControlSetAttribute("src", value);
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
        /// Forwards to the Click event of the ClickableControl base.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click
        {
            add { Click += value; }
            remove { Click -= value; }
        }

        #endregion
    }
}
