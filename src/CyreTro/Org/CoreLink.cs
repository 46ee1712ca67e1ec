/*
 * Wraps an anchor that points at a URI and can hold child controls. GetTarget derives the target
 * attribute from the URI, both at construction and whenever Uri changes. Fragment links beginning
 * with '#' stay in the same tab, and every other link gets _blank. Child operations and interface
 * members forward to the ContainerControl base.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreLink : ContainerControl, ILinkControl
    {
        private string iUri;

        internal CoreLink(IModuleControl aModuleControl, string aUri)
            : base(aModuleControl, "<a id='{0}' href='{1}' target='{2}'></a>", aModuleControl.Id, aUri, GetTarget(aUri))
        {
            iUri = aUri;
        }

        /// <summary>
        /// Static because the base constructor call needs it before the instance exists; '#top'
        /// gives an empty target, while 'page.html' gives '_blank'.
        /// </summary>
        private static string GetTarget(string aUri)
        {
            if (aUri.StartsWith("#"))
            {
                return String.Empty;
            }

            return "_blank";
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

        #region ILinkControl interface

        public string Uri
        {
            get { return iUri; }
            set
            {
                // An unchanged value skips both attribute updates.
                if (iUri != value)
                {
                    iUri = value;
                    ControlSetAttribute("href", value);
                    // The target is recomputed because changing between a '#' link and any other
                    // URI changes it.
                    ControlSetAttribute("target", GetTarget(value));
                }
            }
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

        /// <summary>
        /// Explicit implementation forwarding to the base's Click event.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click
        {
            add { Click += value; }
            remove { Click -= value; }
        }        
    }
}
