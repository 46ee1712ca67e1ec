/*
 * Defines the control interfaces, along with base classes that drive one element of a browser page
 * by sending script text through an IModuleControl. A Control sends xappforms.create when it is
 * constructed, and then turns each property change into a call on the jQuery selector $('#id'),
 * with strings JSON-encoded before they are placed in the script. ClickableControl attaches a
 * click handler in the page only while Click has subscribers. ContainerControl keeps an ordered
 * list of its children and moves their elements by id with xappforms add, before and park.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    public interface IControl : IDisposable
    {
        string Id { get; }
    }

    public interface IBasicControl : IControl
    {
        uint FadeIn { get; set; }
        uint FadeOut { get; set; }
        bool Visible { get; set; }
        bool Disabled { get; set; }
        void AddClass(params string[] aClasses);
        void RemoveClass(params string[] aClasses);
    }

    public interface IClickableControl : IBasicControl
    {
        event EventHandler<EventArgs> Click;
    }

    public interface IContainerControl : IClickableControl
    {
        void Clear();
        void Add(IControl aControl);
        void Insert(IControl aControl, uint aIndex);
        void Move(uint aFrom, uint aTo);
        void Remove(uint aIndex);
    }

    public interface ILabelControl : IBasicControl
    {
        string Text { get; set; }
    }

    public interface ILinkControl : IContainerControl
    {
        string Uri { get; set; }
    }

    public interface IButtonControl : IClickableControl
    {
        string Text { get; set; }
    }

    public interface ITextboxControl : IBasicControl
    {
        string Text { get; set; }
        string Placeholder { get; set; }
        event EventHandler<EventArgs> Change;
        event EventHandler<EventArgs> Enter;
        void Focus();
    }

    public interface IImageControl : IClickableControl
    {
        string Uri { get; set; }
    }

    public interface ISwitchControl : IClickableControl
    {
        bool Value { get; set; }
    }

    public interface IDropdownControl : IBasicControl
    {
        string Value { get; }
        event EventHandler<EventArgs> Change;
    }

    public interface IPathControl : IBasicControl
    {
        void SetPath(IEnumerable<string> aPath);
        IEnumerable<string> GetPath();
        event EventHandler<EventArgs> PathChanged;
    }

    /// <summary>
    /// A list that asks its handler for the rows it shows.
    /// </summary>
    public interface IVirtualContainer : IBasicControl
    {
        void Bind(IVirtualHandler aHandler);
        void ContentsChanged(uint aCount);
        void Set(uint aIndex, IControl aControl);
    }

    public interface IVirtualHandler
    {
        void Get(uint aStartIndex, uint aCount);
    }

    /// <summary>
    /// A control's link to its browser tab: its element id, its script channel and its events.
    /// </summary>
    public interface IModuleControl : IDisposable
    {
        string Id { get; }
        void Eval(string aJavascript);
        void RegisterEventHandler(string aEvent, Action<IDictionary<string, string>> aHandler);
    }

    /// <summary>
    /// A server-side control owning one element of the page, whose id is the control's id. The
    /// element is created in the hidden holding area "#0" and reaches the page by being added to a
    /// container; every change is sent to the page as script.
    /// </summary>
    public class Control : IControl, IBasicControl
    {
        /// <summary>
        /// Owned by the control and disposed with it.
        /// </summary>
        private readonly IModuleControl iModuleControl;
        /// <summary>
        /// Selector text such as $('#id'), placed at the start of most scripts.
        /// </summary>
        protected readonly string iSelector;
        protected bool iDisabled;
        private bool iVisible;
        private bool iDisposed;

        protected Control(IModuleControl aModuleControl, string aPrototype, params object[] aParams)
        {
            iModuleControl = aModuleControl;
            // The element is assumed to start visible, and no script is sent for this.
            iVisible = true;
            // The prototype is a composite format string filled with aParams, so any literal
            // braces in it must be doubled. The result is sent JSON-encoded as the single argument
            // to xappforms.create.
            iModuleControl.Eval(string.Format("xappforms.create({0});", string.Format(aPrototype, aParams).EncodeJsonString()));
            iSelector = string.Format("$('#{0}')", iModuleControl.Id);
        }

        public string Id { get { return iModuleControl.Id; } }

        /// <summary>
        /// FadeIn and FadeOut are read only by the Visible setter, so a change to them takes effect
        /// at the next change of Visible.
        /// </summary>
        public uint FadeIn { get; set; }

        public uint FadeOut { get; set; }

        public bool Visible
        {
            get { return iVisible; }
            set
            {
                iVisible = value;
                // Sends script on every set, even when the value is unchanged; for example,
                // Visible = false with FadeOut 200 sends xappforms.hide('id',200);.
                ControlEval(string.Format("xappforms.{0}('{1}',{2});", value ? "show" : "hide", Id, value ? FadeIn : FadeOut));
            }
        }

        public bool Disabled
        {
            get { return iDisabled; }
            set
            {
                iDisabled = value;
                OnDisabledChanged();
            }
        }

        /// <summary>
        /// Toggles both the disabled class and the DOM disabled property, filling the same {1}
        /// argument twice. It is virtual so that subclasses can show the state differently.
        /// </summary>
        protected virtual void OnDisabledChanged()
        {
            string disabled = iDisabled ? "true" : "false";
            ControlEval(string.Format("{0}.toggleClass('disabled',{1}).prop('disabled',{1});", iSelector, disabled));
        }

        public void AddClass(params string[] aClasses)
        {
            // Classes are joined with spaces into one encoded string; for example,
            // AddClass("a","b") sends .addClass("a b").
            ControlEval(string.Format("{0}.addClass({1});", iSelector, string.Join(" ", aClasses).EncodeJsonString()));
        }

        public void RemoveClass(params string[] aClasses)
        {
            ControlEval(string.Format("{0}.removeClass({1});", iSelector, string.Join(" ", aClasses).EncodeJsonString()));
        }

        protected void ControlEval(string aJavascript)
        {
            iModuleControl.Eval(aJavascript);
        }

        protected void ControlRegisterEventHandler(string aEvent, Action<IDictionary<string, string>> aHandler)
        {
            iModuleControl.RegisterEventHandler(aEvent, aHandler);
        }

        protected void ControlSetAttribute(string aName, string aValue)
        {
            // Both the attribute name and its value are JSON-encoded before they are placed in the
            // script.
            ControlEval(string.Format("{0}.attr({1},{2});", iSelector, aName.EncodeJsonString(), aValue.EncodeJsonString()));
        }

        protected void ControlSetText(string aText)
        {
            ControlEval(string.Format("{0}.text({1});", iSelector, aText.EncodeJsonString()));
        }

        protected void ControlSetValue(string aValue)
        {
            ControlEval(string.Format("{0}.val({1});", iSelector, aValue.EncodeJsonString()));
        }

        protected void ControlFocus()
        {
            ControlEval(string.Format("xappforms.focus('{0}');", Id));
        }

        protected void ControlCoreCall(string aName)
        {
            // Calls the function named aName on xappforms.core, passing the element id.
            ControlEval(string.Format("xappforms.core[{0}]('{1}');", aName.EncodeJsonString(), Id));
        }

        /// <summary>
        /// Removes the element from the page; later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            // The guard makes repeated calls harmless. The remove script is sent before the module
            // control is disposed, while its channel still exists.
            if (!iDisposed) {
                iDisposed = true;
                ControlEval(string.Format("{0}.remove();", iSelector));
                iModuleControl.Dispose();
            }
        }
    }

    /// <summary>
    /// A control whose element reports clicks once Click has a subscriber.
    /// </summary>
    public class ClickableControl : Control, IClickableControl
    {
        /// <summary>
        /// Null means there are no subscribers, and then no click handler is attached in the page.
        /// </summary>
        private EventHandler<EventArgs> iClick;

        protected ClickableControl(IModuleControl aModuleControl, string aPrototype, params object[] aParams)
            : base(aModuleControl, aPrototype, aParams)
        {
            // The server side always listens for "click"; the page sends the event only once the
            // Click add accessor has attached its handler.
            ControlRegisterEventHandler("click", OnClick);
        }

        private void OnClick(IDictionary<string, string> aProperties)
        {
            if (iClick != null) {
                iClick(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> Click
        {
            add
            {
                if (iClick == null) {
                    // Attached only for the first subscriber, so the element has one page handler.
                    // Doubled braces come out as literal braces, and stopPropagation stops the
                    // click from also reaching clickable controls that contain this one.
                    ControlEval(string.Format("{0}.on('click',function(e){{xappforms.tx('{1}','click',[]);e.stopPropagation();}});", iSelector, Id));
                }

                iClick += value;
            }
            remove
            {
                iClick -= value;

                // After the last subscriber leaves, every click handler on the element is detached
                // with .off('click').
                if (iClick == null) {
                    ControlEval(string.Format("{0}.off('click');", iSelector));
                }
            }
        }
    }

    /// <summary>
    /// A control holding child controls. Children are kept in order here and moved in the page by
    /// their ids.
    /// </summary>
    public class ContainerControl : ClickableControl
    {
        /// <summary>
        /// Kept in the same order as the child elements in the page, which lets insert-by-index
        /// find the sibling to go before.
        /// </summary>
        private readonly List<IControl> iChildren;

        protected ContainerControl(IModuleControl aModuleControl, string aPrototype, params object[] aParams)
            : base(aModuleControl, aPrototype, aParams)
        {
            iChildren = new List<IControl>();
        }

        protected void ControlClear()
        {
            foreach (IControl child in iChildren) {
                // Park moves each child element back to the holding area rather than removing it,
                // so the child can be added again elsewhere.
                ControlEval(string.Format("xappforms.park('{0}');", child.Id));
            }

            iChildren.Clear();
        }

        protected void ControlAdd(IControl aControl)
        {
            iChildren.Add(aControl);
            ControlEval(string.Format("xappforms.add('{0}','{1}');", Id, aControl.Id));
        }

        protected void ControlInsert(IControl aControl, uint aIndex)
        {
            // An index at or past the end appends. For example, with 3 children, index 1 goes
            // before the current child 1, and index 5 is added at the end.
            if (aIndex < iChildren.Count) {
                ControlEval(string.Format("xappforms.before('{0}','{1}');", aControl.Id, iChildren[(int)aIndex].Id));
                iChildren.Insert((int)aIndex, aControl);
            }
            else {
                ControlAdd(aControl);
            }
        }

        protected void ControlMove(uint aFrom, uint aTo)
        {
            IControl control = iChildren[(int)aFrom];
            iChildren.RemoveAt((int)aFrom);
            // The control is reinserted into the shortened list without being parked, so the page
            // moves the existing element. For example, with [A,B,C] and a move from 0 to 2, the
            // list becomes [B,C], and 2 equals its count, so A is appended.
            ControlInsert(control, aTo);
        }

        protected void ControlRemove(uint aIndex)
        {
            IControl control = iChildren[(int)aIndex];
            iChildren.RemoveAt((int)aIndex);
            // Only the element is parked; disposing the removed child is left to its owner.
            ControlEval(string.Format("xappforms.park('{0}');", control.Id));
        }

        /// <summary>
        /// The children are parked, not disposed: they may be shown elsewhere.
        /// </summary>
        public override void Dispose()
        {
            // Children are parked before this element is removed, because jQuery's remove would
            // otherwise take their elements with it.
            ControlClear();
            base.Dispose();
        }
    }
}
