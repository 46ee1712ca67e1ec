/*
 * TileItunesStatus is a fixed snapshot of the iTunes status with a refresh action that calls
 * Engine.RefreshItunes. TileViewItunesStatus shows either the refresh button or a "Refreshing"
 * label. Below them it adds a buttons container supplied from outside, so controls created
 * elsewhere show inside the tile.
 */
using System;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
	internal class TileItunesStatus : Tile
	{
		private readonly CyreTro.MediaServer.Server.Engine		iEngine;
		private readonly bool									iIsRefreshing;
		private readonly IContainerControl						iButtonsContainer;

		public TileItunesStatus(CyreTro.MediaServer.Server.Engine aEngine, string aTitle, string aDescription, bool aIsRefreshing, IContainerControl aButtonsContainer)
		{
			// The same buttons container is passed on to every view this tile creates.
			iButtonsContainer = aButtonsContainer;
			iEngine = aEngine;
			Title = aTitle;
			Description = aDescription;

			iIsRefreshing = aIsRefreshing;

			// The refresh action needs no state of its own, so every snapshot gets an identical
			// action.
			ActionRefresh = delegate()
			{
				iEngine.RefreshItunes();
			};
		}

		public Action ActionRefresh
		{
			get;
			internal set;
		}

		public bool IsRefreshing
		{
			get
			{
				return iIsRefreshing;
			}
		}

		public override ITileView CreateView(TabHandlers aHandlers)
		{
			return new TileViewItunesStatus(this, aHandlers, iButtonsContainer);
		}
	} // class TileItunesStatus

	class TileViewItunesStatus : ITileView
	{
		private const string 				kRefreshText = "Refreshing";

		private TileItunesStatus			iTile;

		private IContainerControl 			iContainer;
		private IContainerControl			iRefreshButton;
		private IContainerControl			iProgressContainer;
		private ILabelControl				iRefreshLabel;
		private IContainerControl			iButtonsContainer;

		public TileViewItunesStatus(TileItunesStatus aTile, TabHandlers aHandlers, IContainerControl aButtonsContainer)
		{
			iButtonsContainer = aButtonsContainer;
			
			iTile = aTile;
			
			CreateControls(aHandlers);
		}

		private void CreateControls(TabHandlers aHandlers)
		{
			iContainer = aHandlers.Handler.CreateContainer().WithClass("itunes-controls");

			// container holding refresh control
			iRefreshButton = aHandlers.Handler.CreateContainer().WithClass("imagebutton").WithClass("tile-refreshbutton").WithClass("itunes-refreshbutton").WithClass("hand");
			iRefreshButton.Click += new EventHandler<EventArgs>(delegate(object s, EventArgs e)
									{
										if (iTile.ActionRefresh != null)
										{
											iTile.ActionRefresh.Invoke();
										}
									});

			// refresh text, shown when refresh in progress.
			iProgressContainer = aHandlers.Handler.CreateContainer().WithClass("progress-container");
			iRefreshLabel = aHandlers.Handler.CreateLabel(kRefreshText);
			iProgressContainer.Add(iRefreshLabel);
			iProgressContainer.Visible = false;

			iContainer.Add(iProgressContainer);
			iContainer.Add(iRefreshButton);
			// iButtonsContainer is created by the page, not by this view, and is the same instance
			// for every tile built from it.
			iContainer.Add(iButtonsContainer);

			// Passing null as the previous tile forces the first visibility update.
			DoUpdate(iTile, null);
		}

		public IContainerControl Container
		{
			get
			{
				return iContainer;
			}
		}

		public void Update(Tile aTile, Tile aPrevious)
		{
			DoUpdate(aTile as TileItunesStatus, aPrevious as TileItunesStatus);
		}

		private void DoUpdate(TileItunesStatus aTile, TileItunesStatus aPrevious)
		{
			// iTile is switched to the newest snapshot so that the refresh handler invokes that
			// snapshot's action.
			iTile = aTile;

			// Visibility changes only when IsRefreshing flips; with true, the button hides and the
			// label shows, and with false, the reverse happens.
			if (aPrevious == null || aTile.IsRefreshing != aPrevious.IsRefreshing)
			{
				iRefreshButton.Visible = !aTile.IsRefreshing;
				iProgressContainer.Visible = aTile.IsRefreshing;
			}
		}
	} // class TileViewItunesStatus

} // namespace peldevio.co.uk
