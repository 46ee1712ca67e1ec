/*
 * Turns one watched folder status into a tile control. When the watchable opens, it builds a
 * TileFolderStatus, wraps it in a TileContainer and returns that container's control. Each later
 * status change is scheduled through the base class moderator. The scheduled step builds a fresh
 * status tile and hands it, with the tile it replaces, to the same container.
 */
using System;
using System.Timers;
using CyreTro.Os.App;
using CyreTro.MediaServer.Server;

namespace peldevio.co.uk
{
	internal class FolderControl : ModeratedWatcherControl<IFolderStatus>
	{
		private readonly TabHandlers				iHandlers;
		private readonly Engine						iEngine;

		private TileContainer						iTileContainer;
		private TileFolderStatus					iTileFolderStatus;

		/// <summary>
		/// The moderation delay of 3000 goes to the base class, which creates the moderator on the
		/// watchable's thread.
		/// </summary>
		public FolderControl(IWatchable<IFolderStatus> aWatchable, TabHandlers aHandlers, Engine aEngine) : base(aWatchable, 3000)
		{
			iHandlers = aHandlers;
			iEngine = aEngine;

			// Open is called last so that iHandlers and iEngine are assigned before any watcher
			// callback can reach CreateControl.
			Open();
		}

		protected override IControl CreateControl(IFolderStatus aValue)
		{
			Console.WriteLine("CreateControl: " + iWatchable.Id + ", " + aValue.Scanning);
			// Status tiles are never edited, so this first one is kept as the baseline that later
			// updates replace.
			iTileFolderStatus = new TileFolderStatus(iEngine, iWatchable.Id, aValue.Scanning, aValue.Removing);
			iTileContainer = new TileContainer(iHandlers, iTileFolderStatus);
			return iTileContainer.Container;
		}

		protected override void UpdateControl(IFolderStatus aValue, IFolderStatus aPrevious)
		{
			Console.WriteLine("UpdateControl: " + iWatchable.Id + ", " + aValue.Scanning);
			// The second argument to Schedule is true while the folder is either scanning or being
			// removed.
			iModerator.Schedule(() =>
			{
				Console.WriteLine("Moderator::UpdateControl: " + iWatchable.Id + ", " + aValue.Scanning);

				// The outgoing tile is kept so that the container receives both the old and the
				// new state and can tell what changed.
				TileFolderStatus previous = iTileFolderStatus;
				iTileFolderStatus = new TileFolderStatus(iEngine, iWatchable.Id, aValue.Scanning, aValue.Removing);
				iTileContainer.Update(iTileFolderStatus, previous);
			}, aValue.Scanning || aValue.Removing);
		}

	} // class FolderControl
} // namespace peldevio.co.uk
