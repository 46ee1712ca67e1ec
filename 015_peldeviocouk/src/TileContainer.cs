using System;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
    /// <summary>
    /// Draws a tile: icon (in a link when the tile has a navigation link), title, description and the tile's own
    /// view, made once and updated for the container's life.
    /// </summary>
    class TileContainer
    {
        private readonly IContainerControl iContainer;
        private readonly IImageControl iIcon;
        private readonly ILabelControl iTitle;
        private readonly ILabelControl iDescription;
        private readonly ITileView iView;

        public TileContainer(TabHandlers aHandlers, Tile aTile)
        {
            iContainer = aHandlers.Handler.CreateContainer().WithClass("tile");

            iIcon = aHandlers.Handler.CreateImage(aTile.IconUri ?? string.Empty).WithClass("tile-icon");
            iIcon.Visible = aTile.IconUri != null;
            if (aTile.IconNavigationLink != null)
            {
                var link = aHandlers.Handler.CreateLink(aTile.IconNavigationLink);
                link.Add(iIcon);
                iContainer.Add(link);
            }
            else
            {
                iContainer.Add(iIcon);
            }

            iTitle = aHandlers.Handler.CreateLabel(aTile.Title ?? string.Empty).WithClass("tile-title");
            iDescription = aHandlers.Handler.CreateLabel(aTile.Description ?? string.Empty).WithClass("tile-description");
            iContainer.Add(iTitle);
            iContainer.Add(iDescription);

            iView = aTile.CreateView(aHandlers);
            iContainer.Add(iView.Container);
        }

        public IContainerControl Container
        {
            get { return iContainer; }
        }

        public void Update(Tile aTile, Tile aPrevious)
        {
            if (aTile.Title != aPrevious.Title)
            {
                iTitle.Text = aTile.Title ?? string.Empty;
            }
            if (aTile.Description != aPrevious.Description)
            {
                iDescription.Text = aTile.Description ?? string.Empty;
            }
            if (aTile.IconUri != aPrevious.IconUri)
            {
                iIcon.Uri = aTile.IconUri ?? string.Empty;
                iIcon.Visible = aTile.IconUri != null;
            }
            iView.Update(aTile, aPrevious);
        }
    }

    /// <summary>
    /// Control that draws a watchable tile and redraws it on each change.
    /// </summary>
    class TileWatcherControl<T> : IWatcher<T>, IControl where T : Tile
    {
        private readonly TabHandlers iHandlers;
        private readonly IWatchable<T> iWatchable;
        private TileContainer iTileContainer;

        public TileWatcherControl(TabHandlers aHandlers, IWatchable<T> aWatchable)
        {
            iHandlers = aHandlers;
            iWatchable = aWatchable;
            iWatchable.AddWatcher(this);
        }

        public void ItemOpen(string aId, T aValue)
        {
            iTileContainer = new TileContainer(iHandlers, aValue);
        }

        public void ItemUpdate(string aId, T aValue, T aPrevious)
        {
            iTileContainer.Update(aValue, aPrevious);
        }

        public void ItemClose(string aId, T aValue)
        {
            iTileContainer.Container.Dispose();
        }

        public string Id
        {
            get { return iTileContainer.Container.Id; }
        }

        public void Dispose()
        {
            iWatchable.RemoveWatcher(this);
        }
    }
}
