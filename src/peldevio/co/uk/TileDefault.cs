/*
 * Shows a settings tile made of an on/off switch, an optional refresh button, an optional disclose
 * button and a progress label. TileDefault holds the state and callbacks, and CreateView builds a
 * TileViewDefault for it. The view builds its controls once, from the tile it was created with.
 * After that, Update passes in each new tile along with the previous one. On each update the view
 * keeps the newest tile, so button clicks and switch toggles call that tile's actions. The switch
 * is moved only when IsOn actually changes between the two tiles.
 */
using System;
using CyreTro.Org;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
    /// <summary>
    /// Tile with an on/off switch, and optional disclose and refresh buttons; while refreshing it shows RefreshText.
    /// </summary>
    class TileDefault : Tile
    {
        public const string kQueued = "Queued";
        public const string kRefreshing = "Refreshing";

        public TileDefault()
            : base()
        {}

        /// <summary>
        /// Copies the refresh state and the actions too, so a tile derived from the current one keeps its switch,
        /// disclose and refresh actions.
        /// </summary>
        public TileDefault(TileDefault aTile)
            : base(aTile)
        {
            IsRefreshing = aTile.IsRefreshing;
            RefreshText = aTile.RefreshText;
            ActionSetOn = aTile.ActionSetOn;
            ActionDisclose = aTile.ActionDisclose;
            ActionRefresh = aTile.ActionRefresh;
        }

        public bool IsRefreshing { get; internal set; }
        public string RefreshText { get; internal set; }
        /// <summary>
        /// Receives the switch's new value each time the user toggles it.
        /// </summary>
        public Action<bool> ActionSetOn { get; internal set; }
        public Action ActionDisclose { get; internal set; }
        public Action ActionRefresh { get; internal set; }

        public override ITileView CreateView(TabHandlers aHandlers)
        {
            return new TileViewDefault(this, aHandlers);
        }
    }

    class TileViewDefault : ITileView
    {
        /// <summary>
        /// Replaced on every update, so the click lambdas below always call the newest tile's
        /// actions.
        /// </summary>
        private TileDefault iTile;
        private IContainerControl iContainer;
        private IContainerControl iProgressContainer;
        private ILabelControl iRefreshLabel;
        private JSwitch iSwitch;

        public TileViewDefault(TileDefault aTile, TabHandlers aHandlers)
        {
            iTile = aTile;

            CreateControls(aHandlers);
        }

        private void CreateControls(TabHandlers aHandlers)
        {
            iContainer = aHandlers.Handler.CreateContainer().WithClass("tile-controls");

            iProgressContainer = aHandlers.Handler.CreateContainer().WithClass("progress-container");
            iRefreshLabel = aHandlers.Handler.CreateLabel(string.Empty);
            iProgressContainer.Add(iRefreshLabel);
            iContainer.Add(iProgressContainer);

            // Buttons are created only if their action is set on the first tile. A later Update
            // never adds or removes them.
            if (iTile.ActionRefresh != null)
            {
                var refreshButton = aHandlers.Handler.CreateContainer().WithClass("imagebutton").WithClass("tile-refreshbutton").WithClass("hand");
                refreshButton.Click += (s, e) => iTile.ActionRefresh();
                iContainer.Add(refreshButton);
            }

            if (iTile.ActionDisclose != null)
            {
                var discloseButton = aHandlers.Handler.CreateContainer().WithClass("imagebutton").WithClass("tile-disclosebutton").WithClass("hand");
                discloseButton.Click += (s, e) => iTile.ActionDisclose();
                iContainer.Add(discloseButton);
            }

            // The switch starts at the IsOn value of the tile the view was built from.
            iSwitch = aHandlers.HandlerOhJ.CreateSwitch(iTile.IsOn).WithClass("tile-switch");
            iSwitch.Toggle += (s, e) =>
            {
                // A tile with no ActionSetOn still toggles on screen, but the change is reported
                // nowhere.
                if (iTile.ActionSetOn != null)
                {
                    iTile.ActionSetOn(iSwitch.Value);
                }
            };
            iContainer.Add(iSwitch);

            // With no previous tile, only the label and progress visibility are set here, because
            // the switch already holds IsOn.
            DoUpdate(iTile, null);
        }

        public IContainerControl Container
        {
            get { return iContainer; }
        }

        private void DoUpdate(TileDefault aTile, TileDefault aPrevious)
        {
            iTile = aTile;

            // The switch is set only when the model's value changes. For example, a user switches
            // it on while old and new tiles both say off: the switch is left on rather than pushed
            // back.
            if (aPrevious != null && aTile.IsOn != aPrevious.IsOn)
            {
                iSwitch.Value = aTile.IsOn;
            }
            // A null RefreshText shows as an empty label.
            iRefreshLabel.Text = aTile.RefreshText ?? string.Empty;
            // The progress area, label included, shows only while IsRefreshing is true.
            iProgressContainer.Visible = aTile.IsRefreshing;
        }

        public void Update(Tile aTile, Tile aPrevious)
        {
            DoUpdate(aTile as TileDefault, aPrevious as TileDefault);
        }
    }
}
