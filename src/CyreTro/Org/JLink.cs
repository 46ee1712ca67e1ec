/*
 * Renders an anchor whose href is the given uri and whose target depends on it: fragment links
 * starting with # get an empty target, and all others get _blank so they open in a new browsing
 * context. As a ContainerControl it can hold child controls, and its ILinkControl methods pass
 * straight to the base container operations. It offers two click paths: Vclick, which this class
 * wires to the client on demand, and IClickableControl.Click, which is forwarded to the base
 * class.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    public class JLink : ContainerControl, ILinkControl
    {
        /// <summary>
        /// Handlers for Vclick; while null, no client vclick listener is attached.
        /// </summary>
        EventHandler<EventArgs> iVclick;
        /// <summary>
        /// Cached uri, compared by the Uri setter to skip redundant attribute writes.
        /// </summary>
        string iUri;

        /// <summary>
        /// GetTarget is static because it runs inside the base constructor call, before any
        /// instance state exists.
        /// </summary>
        internal JLink(IModuleControl aModuleControl, string aUri)
            : base(aModuleControl, "<a id='{0}' href='{1}' target='{2}'></a>", aModuleControl.Id, aUri, GetTarget(aUri))
        {
            // set up event handlers
            ControlRegisterEventHandler("vclick", OnVclick);
            iUri = aUri;
        }

        private void OnVclick(IDictionary<string, string> aProperties)
        {
            if (iVclick != null)
            {
                iVclick(this, new EventArgs());
            }
        }

        /// <summary>
        /// The first subscriber attaches the client vclick listener that sends the event back under
        /// this link's id. Removing the last subscriber turns that listener off, so later clicks
        /// are not sent.
        /// </summary>
        public event EventHandler<EventArgs> Vclick
        {
            add
            {
                if (iVclick == null)
                {
                    ControlEval(string.Format("{0}.on('vclick',function(event) {{ xappforms.tx('{1}', 'vclick',[]); }});", iSelector, Id));
                }
                iVclick += value;
            }
            remove
            {
                iVclick -= value;

                if (iVclick == null)
                {
                    ControlEval(string.Format("{0}.off('vclick');", iSelector));
                }
            }
        }

        /// <summary>
        /// Picks the anchor target from the uri: "#top" gives an empty target so the page stays
        /// put, while "page.html" gives _blank.
        /// </summary>
        private static string GetTarget(string aUri)
        {
            if (aUri.StartsWith("#"))
            {
                return string.Empty;
            }
            return "_blank";
        }

        #region ILinkControl Members
        /// <summary>
        /// Removes all child controls from this instance of JLink
        /// </summary>
        public void Clear()
        {
            ControlClear();
        }

        /// <summary>
        /// Appends aControl to the current contents of this instance of JLink
        /// </summary>
        /// <param name="aControl"></param>
        public void Add(IControl aControl)
        {
            ControlAdd(aControl);
        }

        /// <summary>
        /// Inserts aControl into a position in the container specified by aIndex
        /// </summary>
        /// <param name="aControl"></param>
        /// <param name="aIndex"></param>
        public void Insert(IControl aControl, uint aIndex)
        {
            ControlInsert(aControl, aIndex);
        }

        /// <summary>
        /// Moves aControl from position aFrom to aTo in the container
        /// </summary>
        /// <param name="aFrom"></param>
        /// <param name="aTo"></param>
        public void Move(uint aFrom, uint aTo)
        {
            ControlMove(aFrom, aTo);
        }

        /// <summary>
        /// Removes controlat position aIndex from the parent container
        /// </summary>
        /// <param name="aIndex"></param>
        public void Remove(uint aIndex)
        {
            ControlRemove(aIndex);
        }

        /// <summary>
        /// The uri of the link
        /// </summary>
        public string Uri
        {
            get
            {
                return iUri;
            }
            set
            {
                // Setting the same uri again sends nothing to the client.
                if (iUri != value)
                {
                    iUri = value;
                    ControlSetAttribute("href", value);
                    // The target is recomputed along with href, so switching from "#top" to
                    // "page.html" also changes the target from empty to _blank.
                    ControlSetAttribute("target", GetTarget(value));
                }
            }
        }
        #endregion

        #region IControl Members

        /// <summary>
        /// The explicit interface members in this region and the next forward unchanged to the base
        /// class.
        /// </summary>
        string IControl.Id
        {
            get
            {
                return base.Id;
            }
        }
        #endregion

        #region IBasicControl Members
        uint IBasicControl.FadeIn
        {
            get
            {
                return base.FadeIn;
            }
            set
            {
                base.FadeIn = value;
            }
        }

        uint IBasicControl.FadeOut
        {
            get
            {
                return base.FadeOut;
            }
            set
            {
                base.FadeOut = value;
            }
        }

        bool IBasicControl.Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                base.Visible = value;
            }
        }

        bool IBasicControl.Disabled
        {
            get
            {
                return base.Disabled;
            }
            set
            {
                base.Disabled = value;
            }
        }

        void IBasicControl.AddClass(string[] aClasses)
        {
            base.AddClass(aClasses);
        }

        void IBasicControl.RemoveClass(string[] aClasses)
        {
            base.RemoveClass(aClasses);
        }
        #endregion

        #region IClickableControl Members

        /// <summary>
        /// Subscribing here attaches to the base class Click event, not to the Vclick event
        /// declared above.
        /// </summary>
        event EventHandler<EventArgs> IClickableControl.Click
        {
            add
            {
                base.Click += value;
            }
            remove
            {
                base.Click -= value;
            }
        }
        #endregion
    }
}
