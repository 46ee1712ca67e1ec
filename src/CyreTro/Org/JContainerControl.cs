/*
 * Exposes the child-management operations of ContainerControl as public methods and meets the
 * control interfaces by forwarding each member to the base class. Unlike JControl, its constructor
 * sends nothing to the client; plugin decoration happens only when Init is called.
 */
using System;

using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class JContainerControl : ContainerControl, IControl, IContainerControl, IBasicControl, IClickableControl
    {
        public JContainerControl(IModuleControl aModuleControl, string aPrototype, params object[] aParams) : base(aModuleControl, aPrototype, aParams) {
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
        /// Insert, Move and Remove take unsigned indexes, so negative positions cannot be
        /// expressed; range handling is left to the ContainerControl methods they call.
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

        /// <summary>
        /// Sends decoratePlugin for this element's selector. Calling it again sends the same call
        /// again.
        /// </summary>
        public void Init()
        {
            ControlEval(string.Format("{0}.decoratePlugin()", iSelector));
        }
        
        string IControl.Id {
            get {
                return base.Id;
            }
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
        
        /// <summary>
        /// Handlers added through IClickableControl are added to the base Click event, so both
        /// routes reach the same subscribers.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click {
            add {
                base.Click += value; 
            }
            remove {
                base.Click -= value;
            }
        }
    }

}
