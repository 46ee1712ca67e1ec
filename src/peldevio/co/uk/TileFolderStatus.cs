/*
 * TileFolderStatus is a fixed snapshot of one folder's scanning and deleting flags. Its delete and
 * refresh actions call Engine.Remove and Engine.Scan with the folder id. TileViewFolderStatus
 * builds a progress label, a refresh button and a delete button. On each update it compares the
 * new snapshot with the previous one and changes text and visibility only when a flag has changed.
 */
using System;
using CyreTro.Os.App;
using System.Timers;

namespace peldevio.co.uk
{
	internal class TileFolderStatus : Tile
	{
		private readonly CyreTro.MediaServer.Server.Engine		iEngine;
		private readonly bool									iIsScanning;
		private readonly bool									iIsDeleting;
		private readonly string									iId;
		
		public TileFolderStatus(CyreTro.MediaServer.Server.Engine aEngine, string aId, bool aIsScanning, bool aIsDeleting)
		{
			iEngine = aEngine;
			iId = aId;
			iIsScanning = aIsScanning;
			iIsDeleting = aIsDeleting;

			// The folder id doubles as the tile's description.
			Description = iId;

			// Both actions capture the id, so each tile acts only on its own folder.
			ActionDelete = delegate()
			{
				iEngine.Remove(iId);
			};

			ActionRefresh = delegate()
			{
				iEngine.Scan(aId);
			};
		}

		public Action ActionDelete
		{
			get;
			internal set;
		}

		public Action ActionRefresh
		{
			get;
			internal set;
		}

		public bool IsScanning
		{
			get
			{
				return iIsScanning;
			}
		}

		public bool IsDeleting
		{
			get
			{
				return iIsDeleting;
			}
		}

		public override ITileView CreateView(TabHandlers aHandlers)
		{
			return new TileViewFolderStatus(this, aHandlers);
		}
	} // class TileFolderStatus

	class TileViewFolderStatus : ITileView
	{
		private const string 				kRefreshText = "Scanning";
		private const string 				kDeleteText = "Deleting";

		private TileFolderStatus			iTile;

		private IContainerControl 			iContainer;
		private IContainerControl			iDeleteButton;
		private IContainerControl			iRefreshButton;
		private IContainerControl			iProgressContainer;
		private ILabelControl				iRefreshLabel;

		public TileViewFolderStatus(TileFolderStatus aTile, TabHandlers aHandlers)
		{
			iTile = aTile;
			
			CreateControls(aHandlers);
		}

		private void CreateControls(TabHandlers aHandlers)
		{
			iContainer = aHandlers.Handler.CreateContainer().WithClass("library-controls");

			// container holding delete control
			iDeleteButton = aHandlers.Handler.CreateContainer().WithClass("imagebutton").WithClass("library-folderdelete").WithClass("hand");
			iDeleteButton.Click += new EventHandler<EventArgs>(delegate(object s, EventArgs e)
									{
										try
										{
											// Failures from the delete action are caught and shown
											// with the exception's message; refresh failures are
											// not caught here.
											if (iTile.ActionDelete != null)
											{
												iTile.ActionDelete.Invoke();
											}
										}
										catch (Exception ex)
										{
											string title = "Sorry, an error has occurred.";
											string reason = ex.Message;
											ErrorDialog dialog = new ErrorDialog(aHandlers);
											dialog.ReportError(title, reason);
										}
									}
									);

			// container holding refresh control
			iRefreshButton = aHandlers.Handler.CreateContainer().WithClass("imagebutton").WithClass("tile-refreshbutton").WithClass("library-refreshbutton").WithClass("hand");
			iRefreshButton.Click += new EventHandler<EventArgs>(delegate(object s, EventArgs e)
									{
										if (iTile.ActionRefresh != null)
										{
											iTile.ActionRefresh.Invoke();
										}
									});

			// refresh text, shown when scanning in progress.
			iProgressContainer = aHandlers.Handler.CreateContainer().WithClass("progress-container");
			iRefreshLabel = aHandlers.Handler.CreateLabel(kRefreshText);
			iProgressContainer.Add(iRefreshLabel);
			// The progress label starts hidden; the DoUpdate call at the end of CreateControls
			// sets the real visibility.
			iProgressContainer.Visible = false;

			iContainer.Add(iProgressContainer);
			iContainer.Add(iRefreshButton);
			iContainer.Add(iDeleteButton);

			// A null previous tile makes DoUpdate treat every flag as changed, so the first state
			// is fully applied.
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
			DoUpdate(aTile as TileFolderStatus, aPrevious as TileFolderStatus);
		}

		private void DoUpdate(TileFolderStatus aTile, TileFolderStatus aPrevious)
		{
			// iTile is switched to the newest snapshot so that the button handlers invoke that
			// snapshot's actions.
			iTile = aTile;

			// Scanning wins: if both flags turn on together, the label reads "Scanning". The text
			// changes only when a flag turns on.
			if (aTile.IsScanning && (aPrevious == null || !aPrevious.IsScanning))
			{
				iRefreshLabel.Text = kRefreshText;
			}
			else if (aTile.IsDeleting && (aPrevious == null || !aPrevious.IsDeleting))
			{
				iRefreshLabel.Text = kDeleteText;
			}

			// For example, if scanning goes from true to false while not deleting, progress hides
			// and both buttons show. While deleting, only the progress label stays visible.
			if (aPrevious == null || aTile.IsScanning != aPrevious.IsScanning || aTile.IsDeleting != aPrevious.IsDeleting)
			{
				bool transitioning = (aTile.IsScanning || aTile.IsDeleting);
				iProgressContainer.Visible = transitioning;
				iRefreshButton.Visible = !transitioning;
				iDeleteButton.Visible = !aTile.IsDeleting;
			}
		}
	} // class TileViewFolderStatus

} // namespace peldevio.co.uk
