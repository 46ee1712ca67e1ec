/*
 * Defines a tile that holds a single editable text value and its textbox view. TileString carries
 * the value, a setter callback and a validation function, and its copy constructor copies all
 * three so a changed copy can be published. TileViewString shows the value in a textbox with OK
 * and cancel buttons, writes each new tile's value into it and sends entered text to the current
 * tile's ActionSetValue.
 */
using System;
using CyreTro.Org;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
    class TileString : Tile
    {
        public TileString()
            : base()
        {}

        /// <summary>
        /// Copies Value, ActionSetValue and Validate along with the base Tile fields.
        /// </summary>
        public TileString(TileString aTile)
            : base(aTile)
        {
            Value = aTile.Value;
            ActionSetValue = aTile.ActionSetValue;
            Validate = aTile.Validate;
        }

        public string Value { get; internal set; }
        public Action<string> ActionSetValue { get; internal set; }
        public Func<string, bool> Validate { get; internal set; }

        public override ITileView CreateView(TabHandlers aHandlers)
        {
            return new TileViewString(this, aHandlers);
        }
    }

    class TileViewString : ITileView
    {
        private TileString iTile;
        private IContainerControl iContainer;
        private TabHandlers iHandlers;
        private ITextboxControl iTextbox;

        public TileViewString(TileString aTile, TabHandlers aHandlers)
        {
            iTile = aTile;
            iHandlers = aHandlers;

            CreateControls(aHandlers);
        }

        /// <summary>
        /// The textbox options set the markup for its OK and cancel buttons. The Enter handler
        /// reads iTile when it fires, so text entered after an Update goes to the newest tile's
        /// ActionSetValue.
        /// </summary>
        private void CreateControls(TabHandlers aHandlers)
        {
            iContainer = aHandlers.Handler.CreateContainer();

            var options = new JTextboxOptions();
            options.OKButtonHtml = "&lt;div class=&#39;ohjtextbox-ok btn&#39;&gt;&lt;i class=&#39;icon-ok&#39;&gt;&lt;/i&gt;&lt;/div&gt;";
            options.CancelButtonHtml = "&lt;div class=&#39;ohjtextbox-cancel btn&#39;&gt;&lt;i class=&#39;icon-remove&#39; &gt;&lt;/i&gt;&lt;/div&gt;";

            iTextbox = aHandlers.HandlerOhJ.CreateTextbox(options).WithClass("tile-textbox");
            iTextbox.Enter += (s, e) => { iTile.ActionSetValue(iTextbox.Text); };
            iContainer.Add(iTextbox);

            DoUpdate(iTile, null);
        }

        public IContainerControl Container
        {
            get { return iContainer; }
        }

        /// <summary>
        /// Replaces the stored tile and overwrites the textbox text with its Value, discarding
        /// anything typed but not entered.
        /// </summary>
        private void DoUpdate(TileString aTile, TileString aPrevious)
        {
            iTile = aTile;

            iTextbox.Text = aTile.Value;
        }

        /// <summary>
        /// Both tiles are cast with as, so a Tile that is not a TileString arrives in DoUpdate as
        /// null.
        /// </summary>
        public void Update(Tile aTile, Tile aPrevious)
        {
            DoUpdate(aTile as TileString, aPrevious as TileString);
        }
    }
}
