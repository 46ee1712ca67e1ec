/*
 * Implements a two-state switch, shown as a clickable div that displays one of two labels and
 * carries a switch-on or switch-off class. iValue holds the state. SetOn and SetOff change the
 * state together with the text and classes, so the three stay consistent. The switch toggles on
 * its own Click, and the Value setter calls the same methods only when the state really changes.
 */
using System;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreSwitch : ClickableControl, ISwitchControl
    {
        private readonly string iOff;
        private readonly string iOn;

        private bool iValue;

        /// <summary>
        /// The markup shows the label for the starting state: aOn when aValue is true, otherwise
        /// aOff.
        /// </summary>
        internal CoreSwitch(IModuleControl aModuleControl, string aOn, string aOff, bool aValue)
            : base(aModuleControl, "<div id='{0}' class='switch'>{1}</div>", aModuleControl.Id, aValue ? aOn : aOff)
        {
            iOn = aOn;
            iOff = aOff;
            iValue = aValue;

            // The markup carries only 'switch', so the state class is added here to match iValue.
            AddClass(iValue ? "switch-on" : "switch-off");

            // Subscribing to its own Click makes each click flip the state, for example from on to
            // off.
            Click += OnClick;
        }

        private void SetOn()
        {
            iValue = true;
            ControlSetText(iOn);
            // Removing the old class before adding the new one keeps the element from showing both
            // states.
            RemoveClass("switch-off");
            AddClass("switch-on");
        }

        private void SetOff()
        {
            iValue = false;
            ControlSetText(iOff);
            RemoveClass("switch-on");
            AddClass("switch-off");
        }

        private void OnClick(object sender, EventArgs e)
        {
            if (iValue)
            {
                SetOff();
            }
            else
            {
                SetOn();
            }
        }

        #region ISwitchControl interface

        public bool Value
        {
            get { return iValue; }
            set
            {
                // Setting the current value again sends nothing to the page; otherwise the branch
                // picks the opposite of the current state, which is the new value.
                if (iValue != value)
                {
                    if (iValue)
                    {
                        SetOff();
                    }
                    else
                    {
                        SetOn();
                    }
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

        #region IClickableControl interface

        event EventHandler<EventArgs> IClickableControl.Click
        {
            add { Click += value; }
            remove { Click -= value; }
        }

        #endregion
    }
}
