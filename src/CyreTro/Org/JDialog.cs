/*
 * Wraps a dialog plugin that holds other controls and tracks whether it is open. The options
 * become data attributes on the root div, and the constructor then decorates the element and
 * registers server handlers for "open" and "close". OpenDialog and CloseDialog set the flag and
 * tell the client. Opens and closes that start in the client reach OnOpen and OnClose only through
 * the bridges installed by the first Open or Close subscriber. Add, Insert, Move, Remove and Clear
 * pass straight to ContainerControl.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.Org
{
    /// <summary>
    /// Defaults: no open or close button selectors, modal, centred, no backdrop class, attached to
    /// "body" and no anchor.
    /// </summary>
    public class JDialogOptions
    {
        private string iOpenBtnSelector;
        private string iCloseBtnSelector;
        private bool iModal;
        private string iPosition;
        private string iBackdrop;
        private string iParentSelector;
        private string iAnchor;
        
        public JDialogOptions()
        {
            // string.Format writes a null selector as an empty string, so the attribute is present
            // but empty.
            OpenBtnSelector = null;
            CloseBtnSelector = null;
            Modal = true;
            Position = "center";
            BackDropCssClass = string.Empty;
            ParentSelector = "body";
            Anchor = string.Empty;
        }
        
        public string OpenBtnSelector { 
            get {
                return iOpenBtnSelector;
            }
            set { 
                iOpenBtnSelector = value;
            } 
        }
        
        public string CloseBtnSelector { 
            get {
                return iCloseBtnSelector;
            }
            set { 
                iCloseBtnSelector = value;
            }
        }
        
        public bool Modal { 
            get {
                return iModal;
            }
            set { 
                iModal = value;
            }
        }

        public string Position { 
            get {
                return iPosition;
            }
            set { 
                iPosition = value;
            } 
        }
        
        public string BackDropCssClass { 
            get {
                return iBackdrop;
            }
            set { 
                iBackdrop = value;
            } 
        }

        public string ParentSelector { 
            get {
                return iParentSelector;
            }
            set { 
                iParentSelector = value;
            } 
        }

        public string Anchor { 
            get {
                return iAnchor;
            }
            set { 
                iAnchor = value;
            } 
        }
    }

    /// <summary>
    /// Derives from ContainerControl directly rather than JContainerControl, so it declares the
    /// same forwarding members itself.
    /// </summary>
    public class JDialog : ContainerControl, IControl, IContainerControl, IBasicControl, IClickableControl
    {
        private EventHandler<EventArgs> iOpen;
        private EventHandler<EventArgs> iClose;
        
        /// <summary>
        /// Set by both the server methods and the client events. An open or close that starts in
        /// the client updates it only while a handler is subscribed to Open or Close, because
        /// otherwise no bridge sends the event.
        /// </summary>
        private bool isOpen;
        
        /// <summary>
        /// Modal is lowered to "true" or "false" and Position to lower case before being written;
        /// the other options go in unchanged. There are eight placeholders in all, with the id
        /// first.
        /// </summary>
        internal JDialog(IModuleControl aModuleControl, JDialogOptions aOptions) : base(aModuleControl, "<div id='{0}' data-ohj='ohjdialog' data-openbtnselector='{1}' data-closebtnselector='{2}' data-modal='{3}' data-position='{4}' data-backdropcssclass='{5}' data-parentselector='{6}' data-anchor='{7}'></div>", aModuleControl.Id, aOptions.OpenBtnSelector, aOptions.CloseBtnSelector,  aOptions.Modal.ToString().ToLower(), aOptions.Position.ToLower(), aOptions.BackDropCssClass, aOptions.ParentSelector, aOptions.Anchor) {
            // Decoration is sent right after the element is created, as in JControl, so the dialog
            // needs no separate Init call.
            ControlEval(string.Format("{0}.decoratePlugin()", iSelector));
                        
            ControlRegisterEventHandler("open", OnOpen);
            ControlRegisterEventHandler("close", OnClose);
        }
        
        /// <summary>
        /// Handlers run after the flag is updated, so they already see IsOpen as true.
        /// </summary>
        private void OnOpen(IDictionary<string, string> aProperties)
        {
            isOpen = true;
            
            if (iOpen != null)
                iOpen(this, new EventArgs());
        }

        private void OnClose(IDictionary<string, string> aProperties)
        {
            isOpen = false;

            if (iClose != null)
                iClose(this, new EventArgs());
        }
        
        /// <summary>
        /// The first handler adds the client listener that forwards the event with no properties,
        /// and removing the last handler detaches it. Close follows the same pattern.
        /// </summary>
        public event EventHandler<EventArgs> Open {
            add { 
                if(iOpen == null) {
                    ControlEval(string.Format("{0}.on('open',function(event) {{ xappforms.tx('{1}', 'open',[]); }});", iSelector, Id));
                }
                iOpen += value; 
            }
            remove { 
                iOpen -= value;
                if(iOpen == null) {
                    ControlEval(string.Format("{0}.off('open');", iSelector));
                }
            }
        }
        
        public event EventHandler<EventArgs> Close {
            add { 
                if(iClose == null) {
                    ControlEval(string.Format("{0}.on('close',function(event) {{ xappforms.tx('{1}', 'close',[]); }});", iSelector, Id));
                }
                iClose += value; 
            }
            remove { 
                iClose -= value;
                if(iClose == null) {
                    ControlEval(string.Format("{0}.off('close');", iSelector));
                }
            }
        }
        
        /// <summary>
        /// The flag is set on the server before the client has acted, so IsOpen is true as soon as
        /// this returns.
        /// </summary>
        public void OpenDialog() {
            isOpen = true;
            ControlEval(string.Format("{0}.data('ohj').open();", iSelector));
        }

        /// <summary>
        /// Mirrors OpenDialog: IsOpen is false as soon as this returns.
        /// </summary>
        public void CloseDialog() {
            isOpen = false;
            ControlEval(string.Format("{0}.data('ohj').close();", iSelector));
        }

        public bool IsOpen {
            get {
                return isOpen;
            }
        }

        public void Add(IControl aControl)
        {
            ControlAdd(aControl);
        }
        
        public void Clear()
        {
            ControlClear();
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
        
        /// <summary>
        /// The interface members below only forward to ContainerControl.
        /// </summary>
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
