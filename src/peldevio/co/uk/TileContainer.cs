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
        private readonly TabHandlers iHandlers;
        private readonly IContainerControl iContainer;
        private readonly ILabelControl iTitle;
        private readonly ILabelControl iDescription;
        private readonly ITileView iView;
        private IImageControl iIcon;

        public TileContainer(TabHandlers aHandlers, Tile aTile)
        {
            iHandlers = aHandlers;
            iContainer = aHandlers.Handler.CreateContainer().WithClass("tile");

            // Labels are made empty and given their text through Text, which the page shows as text, not markup.
            iTitle = aHandlers.Handler.CreateLabel(string.Empty).WithClass("tile-title");
            iTitle.Text = aTile.Title ?? string.Empty;
            iDescription = aHandlers.Handler.CreateLabel(string.Empty).WithClass("tile-description");
            iDescription.Text = aTile.Description ?? string.Empty;
            iContainer.Add(iTitle);
            iContainer.Add(iDescription);

            if (aTile.IconUri != null)
            {
                AddIcon(aTile);
            }

            iView = aTile.CreateView(aHandlers);
            iContainer.Add(iView.Container);
        }

        /// <summary>
        /// Puts the icon first in the tile, inside a link when the tile has a navigation link.
        /// </summary>
        private void AddIcon(Tile aTile)
        {
            iIcon = iHandlers.Handler.CreateImage(aTile.IconUri).WithClass("tile-icon");
            if (aTile.IconNavigationLink != null)
            {
                var link = iHandlers.Handler.CreateLink(aTile.IconNavigationLink);
                link.Add(iIcon);
                iContainer.Insert(link, 0);
            }
            else
            {
                iContainer.Insert(iIcon, 0);
            }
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
            if (aTile.IconUri != aPrevious.IconUri && aTile.IconUri != null)
            {
                if (iIcon == null)
                {
                    AddIcon(aTile);
                }
                else
                {
                    iIcon.Uri = aTile.IconUri;
                }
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
