/*
 * Draws the preferences page again each time the bound preferences produce a new model. Draw
 * builds a fresh list of tiles. If the number of tiles differs from the previous draw, it rebuilds
 * the page. Otherwise it updates each existing TileContainer in place, passing the new tile and
 * the old one. The update buttons are added only during a rebuild. The latest model is kept so
 * that button clicks use its current actions. Dispose ends the binding, which stops further draws.
 */
using System;
using System.Collections.Generic;

using CyreTro.Org;
using CyreTro.Os.App;
using Peldevio.Core;

namespace peldevio.co.uk
{
    /// <summary>
    /// Draws the preferences page from the watchable preferences: server name, preferred network, usage logging,
    /// crash data and, where updates are offered, beta participation with check and update buttons. The badge shows
    /// while an update is available.
    /// </summary>
    class ViewPreferences : IDisposable
    {
        private readonly TabHandlers iHandlers;
        private readonly JScroller iContainer;
        private readonly IContainerControl iBadge;
        private readonly string iTitle;
        private readonly Binding<ModelPreferences> iBinding;
        /// <summary>
        /// One container per tile, in the same order as iTiles, so an index pairs a container with
        /// its tile.
        /// </summary>
        private readonly List<TileContainer> iTileContainers = new List<TileContainer>();
        private List<Tile> iTiles;
        private ModelPreferences iModel;

        public ViewPreferences(TabHandlers aHandlers, WatchablePreferences aWatchablePreferences, IHelper aHelper, JScroller aContainer, IContainerControl aBadge, string aTitle)
        {
            iHandlers = aHandlers;
            iContainer = aContainer;
            iBadge = aBadge;
            iTitle = aTitle;
            iBinding = new Binding<ModelPreferences>(aWatchablePreferences, Draw);
        }

        private void Draw(ModelPreferences aModel)
        {
            iModel = aModel;
            // The badge is hidden when there is no update model, or its state is NoUpdate or
            // Failed.
            iBadge.Visible = aModel.AutoUpdateModel != null && aModel.AutoUpdateModel.State == AutoUpdateModel.EState.UpdateAvailable;

            List<Tile> tiles = CreateTiles(aModel);
            // The list has 5 tiles with update options and 4 without. Toggling ShowUpdateOptions
            // changes the count and forces a rebuild, which also adds or drops the buttons. The
            // first draw always rebuilds.
            if (iTiles == null || iTiles.Count != tiles.Count)
            {
                // Clearing the scroller also removes any update buttons from the previous build.
                iContainer.Clear();
                iTileContainers.Clear();
                foreach (Tile tile in tiles)
                {
                    var tileContainer = new TileContainer(iHandlers, tile);
                    iTileContainers.Add(tileContainer);
                    iContainer.Add(tileContainer.Container);
                }
                if (aModel.ShowUpdateOptions)
                {
                    iContainer.Add(CreateUpdateButtons());
                }
            }
            else
            {
                // This works because CreateTiles always produces the same order, so tiles[i] and
                // iTiles[i] are the same preference.
                for (int i = 0; i < tiles.Count; i++)
                {
                    iTileContainers[i].Update(tiles[i], iTiles[i]);
                }
            }
            // Kept as the previous tiles for the next draw's comparison.
            iTiles = tiles;
        }

        private List<Tile> CreateTiles(ModelPreferences aModel)
        {
            var tiles = new List<Tile>();
            tiles.Add(new TileString() { Title = "Server name", Description = "The name " + iTitle + " shows on your network.", Value = aModel.FriendlyName, ActionSetValue = aModel.ActionSetFriendlyName });
            tiles.Add(new TileDropdown() { Title = "Network", Description = "The network " + iTitle + " serves.", Items = aModel.Subnets, SelectedValue = aModel.CurrentSubnet, ActionSetSelectedValue = aModel.ActionSetPreferredSubnet });
            tiles.Add(new TileDefault() { Title = "Usage logging", Description = "Help improve " + iTitle + " by sending anonymous usage data.", IsOn = aModel.UsageLogging, ActionSetOn = aModel.ActionSetUsageLogging });
            tiles.Add(new TileDefault() { Title = "Crash data", Description = "Send a report when " + iTitle + " crashes.", IsOn = aModel.CrashData, ActionSetOn = aModel.ActionSetCrashData });
            // The beta tile goes last, so its presence changes only the count, not the positions
            // of earlier tiles.
            if (aModel.ShowUpdateOptions)
            {
                tiles.Add(new TileDefault() { Title = "Beta", Description = "Take part in beta releases.", IsOn = aModel.ParticipateInBeta, ActionSetOn = aModel.ActionSetParticipateInBeta });
            }
            return tiles;
        }

        private IContainerControl CreateUpdateButtons()
        {
            var buttons = iHandlers.Handler.CreateContainer().WithClass("preferences-updates");
            var check = iHandlers.Handler.CreateButton("Check for updates");
            check.Click += (s, e) => CheckForUpdates();
            var update = iHandlers.Handler.CreateButton("Update");
            // iModel is read at click time, so the click uses the most recently drawn model's
            // action.
            update.Click += (s, e) => iModel.ActionApplyUpdates();
            buttons.Add(check);
            buttons.Add(update);
            return buttons;
        }

        public void CheckForUpdates()
        {
            // iModel is null until the first Draw, and the model may offer no check action.
            if (iModel != null && iModel.ActionCheckForUpdates != null)
            {
                iModel.ActionCheckForUpdates();
            }
        }

        public void Dispose()
        {
            iBinding.Dispose();
        }
    }
}
