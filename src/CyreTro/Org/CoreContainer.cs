/*
 * Provides a plain div that holds other controls in order. Clearing, adding, inserting at an
 * index, moving between indices and removing by index are passed unchanged to the ContainerControl
 * base. The same goes for the id, fade, visibility, disabled, class and click members.
 * CoreModule.CreateContainer builds it with a module control from the module base.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreContainer : ContainerControl, IContainerControl
    {
        /// <summary>
        /// The module control's Id fills the {0} slot, so the element's id matches the Id reported
        /// through IControl.
        /// </summary>
        internal CoreContainer(IModuleControl aModuleControl)
            : base(aModuleControl, "<div id='{0}' />", aModuleControl.Id)
        {
        }

        public void Clear()
        {
            ControlClear();
        }

        public void Add(IControl aControl)
        {
            ControlAdd(aControl);
        }

        /// <summary>
        /// Positions are unsigned, so a negative index cannot be passed in.
        /// </summary>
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

        #region IClickableControl interface

        /// <summary>
        /// Explicit implementation, reachable only through an IClickableControl reference,
        /// forwarding to the base's Click.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click
        {
            add { Click += value; }
            remove { Click -= value; }
        }

        #endregion
    }
}
