/*
 * Defines a tile that shows a dropdown list and its view. TileDropdown holds the items, the
 * selected index and a callback; the copy constructor carries all three over so a changed copy can
 * be published. TileViewDropdown builds the dropdown from the tile, applies each later tile in
 * Update and reports user choices through the current tile's callback.
 */
using System;
using System.Collections.Generic;
using CyreTro.Org;
using CyreTro.Os.App;


namespace peldevio.co.uk
{
    class TileDropdown : Tile
    {
        public TileDropdown()
            : base()
        {}

        /// <summary>
        /// The Items list is shared with the source tile, not duplicated.
        /// </summary>
        public TileDropdown(TileDropdown aTile)
            : base(aTile)
        {
            Items = aTile.Items;
            SelectedValue = aTile.SelectedValue;
            ActionSetSelectedValue = aTile.ActionSetSelectedValue;
        }

        public List<string> Items { get; internal set; }
        public int SelectedValue { get; internal set; }
        public Action<int> ActionSetSelectedValue { get; internal set; }

        /// <summary>
        /// Each call makes a new view bound to this tile.
        /// </summary>
        public override ITileView CreateView(TabHandlers aHandlers)
        {
            return new TileViewDropdown(this, aHandlers);
        }
    }

    class TileViewDropdown : ITileView
    {
        private TileDropdown iTile;
        private IContainerControl iContainer;
        private TabHandlers iHandlers;
        private JDropdown iDropdown;

        public TileViewDropdown(TileDropdown aTile, TabHandlers aHandlers)
        {
            iTile = aTile;
            iHandlers = aHandlers;

            CreateControls(aHandlers);
        }

        /// <summary>
        /// Builds the dropdown with SetLabelTextOnSelected on, so the label follows the chosen
        /// item. The Changed handler reads iTile when it fires, so after an Update it calls the
        /// newest tile's action; a null action makes it ignore the change.
        /// </summary>
        private void CreateControls(TabHandlers aHandlers)
        {
            iContainer = aHandlers.Handler.CreateContainer();

            var options = new JDropdownOptions
            {
                SetLabelTextOnSelected = true,
            };

            iDropdown = aHandlers.HandlerOhJ.CreateDropdown(options).WithClass("hand");
            iDropdown.Items = iTile.Items;
            // A negative SelectedValue leaves the dropdown's selection as it is.
            if (iTile.SelectedValue >= 0)
            {
                iDropdown.SelectedValue = iTile.SelectedValue;
            }

            iContainer.Add(iDropdown);

            iDropdown.Changed += (d, e) =>
            {
                if (iTile.ActionSetSelectedValue != null)
                {
                    iTile.ActionSetSelectedValue(iDropdown.SelectedValue);
                }
            };

            DoUpdate(iTile, null);
        }

        public IContainerControl Container
        {
            get { return iContainer; }
        }

        /// <summary>
        /// Replaces the stored tile and always resets the items; the selection is set only for a
        /// value of 0 or more.
        /// </summary>
        private void DoUpdate(TileDropdown aTile, TileDropdown aPrevious)
        {
            iTile = aTile;

            iDropdown.Items = iTile.Items;
            if (aTile.SelectedValue >= 0)
            {
                iDropdown.SelectedValue = iTile.SelectedValue;
            }
        }

        public void Update(Tile aTile, Tile aPrevious)
        {
            DoUpdate(aTile as TileDropdown, aPrevious as TileDropdown);
        }
    }
}
