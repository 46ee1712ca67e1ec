/*
 * Creates a div driven by the client ohjslider widget, configured from JSliderOptions through
 * data- attributes. The server keeps its own copy of the value: setting Value updates it and tells
 * the widget, while dragstart, dragging and dragend messages overwrite it with the value the
 * client reports. Each drag event attaches its client listener on the first subscription and
 * detaches it after the last. Limits and label changes go to the widget through DoAction and are
 * not cached here.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;

namespace CyreTro.Org
{
    /// <summary>
    /// Defaults give a range of 0 to 100 in steps of 1, starting at 0.
    /// </summary>
    public class JSliderOptions
    {
        public JSliderOptions()
        {
            MaxValue = 100;
            MinValue = 0;
            Step = 1;
            Value = 0;
        }

        public int MaxValue { get; set; }

        public int MinValue { get; set; }

        public int Step { get; set; }

        public int Value { get; set; }
    }

    public class JSlider : JControl
    {
        EventHandler<EventArgs> iDragging, iDragEnd, iDragStart;
        /// <summary>
        /// Last known slider value, seeded from the options and replaced by each drag message that
        /// carries a parsable value.
        /// </summary>
        int iValue;

        internal JSlider(IModuleControl aModuleControl, JSliderOptions aOptions)
            : base(aModuleControl, "<div id='{0}' data-ohj='ohjslider' data-maxvalue='{1}' data-minvalue='{2}' data-step='{3}' data-value='{4}'></div>", aModuleControl.Id, aOptions.MaxValue, aOptions.MinValue, aOptions.Step, aOptions.Value)
        {
            // Seeds the cache so Value matches data-value before any drag is reported.
            iValue = aOptions.Value;
            // set up event handlers
            ControlRegisterEventHandler("dragging", OnDragging);
            ControlRegisterEventHandler("dragend", OnDragEnd);
            ControlRegisterEventHandler("dragstart", OnDragStart);
        }

        #region JSlider Members
        /// <summary>
        /// Value of the slider
        /// </summary>
        public int Value
        {
            get
            {
                return iValue;
            }
            set
            {
                // The cache is set before the client action, so Value reads back the new number at
                // once.
                iValue = value;
                DoAction("setValue", new string[] { value.ToString() });
            }
        }

        /// <summary>
        /// Sets maximum allowed value of the slider
        /// </summary>
        /// <param name="value"></param>
        public void SetMaxValue(int value)
        {
            // Only the widget's limit changes; the cached value is not checked against it.
            DoAction("setMaxValue", new string[] { value.ToString() });
        }

        /// <summary>
        /// Sets the minimum allowed value of the slider
        /// </summary>
        /// <param name="value"></param>
        public void SetMinValue(int value)
        {
            DoAction("setMinValue", new string[] { value.ToString() });
        }

        /// <summary>
        /// Sets the text value to display within the slider
        /// </summary>
        /// <param name="value"></param>
        public void SetLabel(string value)
        {
            // The label is passed through StringVal before being sent to the widget's setLabel
            // action.
            DoAction("setLabel", new string[] { StringVal(value) });
        }

        /// <summary>
        /// A value of "42" sets the cache to 42; an empty or non-numeric value leaves the previous
        /// cache in place before DragStart is raised.
        /// </summary>
        private void OnDragStart(IDictionary<string, string> aProperties)
        {
            int v;
            if (!string.IsNullOrEmpty(aProperties["value"]) && int.TryParse(aProperties["value"], out v))
            {
                iValue = v;
            }

            if (iDragStart != null)
            {
                iDragStart(this, new EventArgs());
            }
        }

        /// <summary>
        /// Event raised when the user has begun dragging the handle of the slider
        /// </summary>
        public event EventHandler<EventArgs> DragStart
        {
            add
            {
                if (iDragStart == null)
                {
                    // The client handler sends the widget's value with the event, which
                    // OnDragStart parses.
                    ControlEval(string.Format("{0}.on('dragstart',function(event,value) {{ xappforms.tx('{1}', 'dragstart',[['value',value]]); }});", iSelector, Id));
                }
                iDragStart += value;
            }
            remove
            {
                iDragStart -= value;

                if (iDragStart == null)
                {
                    ControlEval(string.Format("{0}.off('dragstart');", iSelector));
                }
            }
        }

        /// <summary>
        /// Runs for every dragging message, so subscribers reading Value during a drag see the
        /// latest position the client reported.
        /// </summary>
        private void OnDragging(IDictionary<string, string> aProperties)
        {
            int v;
            if (!string.IsNullOrEmpty(aProperties["value"]) && int.TryParse(aProperties["value"], out v))
            {
                iValue = v;
            }

            if (iDragging != null)
            {
                iDragging(this, new EventArgs());
            }
        }

        /// <summary>
        /// Event raised constantly whilst the user is dragging the handle of the slider
        /// </summary>
        public event EventHandler<EventArgs> Dragging
        {
            add
            {
                if (iDragging == null)
                {
                    // Attached only while Dragging has handlers, so the client sends no dragging
                    // traffic otherwise.
                    ControlEval(string.Format("{0}.on('dragging',function(event,value) {{ xappforms.tx('{1}', 'dragging',[['value',value]]); }});", iSelector, Id));
                }
                iDragging += value;
            }
            remove
            {
                iDragging -= value;

                if (iDragging == null)
                {
                    ControlEval(string.Format("{0}.off('dragging');", iSelector));
                }
            }
        }

        /// <summary>
        /// Same parsing as the other drag handlers; after dragend, Value holds the final position
        /// the client reported.
        /// </summary>
        private void OnDragEnd(IDictionary<string, string> aProperties)
        {
            int v;
            if (!string.IsNullOrEmpty(aProperties["value"]) && int.TryParse(aProperties["value"], out v))
            {
                iValue = v;
            }

            if (iDragEnd != null)
            {
                iDragEnd(this, new EventArgs());
            }
        }

        /// <summary>
        /// Event raised when the user has finished dragging the handle of the slider
        /// </summary>
        public event EventHandler<EventArgs> DragEnd
        {
            add
            {
                if (iDragEnd == null)
                {
                    // The client handler sends the value at release, which becomes the cached
                    // Value before DragEnd subscribers run.
                    ControlEval(string.Format("{0}.on('dragend',function(event,value) {{ xappforms.tx('{1}', 'dragend',[['value',value]]); }});", iSelector, Id));
                }
                iDragEnd += value;
            }
            remove
            {
                iDragEnd -= value;

                if (iDragEnd == null)
                {
                    ControlEval(string.Format("{0}.off('dragend');", iSelector));
                }
            }
        }
        #endregion
    }

}
