/*
 * Provides an li element that can itself hold child controls, for use inside a CoreList. Clearing,
 * adding, inserting, moving and removing children pass unchanged to the ContainerControl base. The
 * id, fade, visibility, disabled, class and click members likewise forward to base members of the
 * same name.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreListItem : ContainerControl, IContainerControl
    {
        /// <summary>
        /// The module control's Id fills the {0} slot, giving the item the id reported through
        /// IControl.
        /// </summary>
        internal CoreListItem(IModuleControl aModuleControl)
            : base(aModuleControl, "<li id='{0}' />", aModuleControl.Id)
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

        public void Insert(IControl aControl, uint aIndex)
        {
            // Positions are unsigned, so a negative index cannot be passed in.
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
