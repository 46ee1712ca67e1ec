/*
 * Builds the iTunes settings page: a scroller holding one status tile. The tile's view also hosts
 * a file chooser limited to .xml files and a Default button, and both call
 * Engine.SetItunesLocation. A binding on Engine.ItunesStatus copies each new location into the
 * chooser at once. Through a moderator, it also swaps in a new TileItunesStatus that keeps the
 * previous tile's title. Dispose stops the moderator and the binding before emptying the scroller.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;
using CyreTro.MediaServer.Server;
using CyreTro.Org;
using CyreTro.MediaServer;

namespace peldevio.co.uk
{
	class ItunesSettings : IDisposable
	{
		private readonly Engine				iEngine;
		private readonly TabHandlers		iHandlers;
		private readonly Binding<IItunesStatus>	iBindingItunesStatus;

		private JScroller					iContainer;
		private JFileSystemChooser			iFileSystemChooser;
		private IButtonControl				iDefaultButton;
		private IContainerControl			iButtonsContainer;

		private TileContainer				iITunesTileContainer;
		private TileItunesStatus			iTileItunesStatus;

		private XappModerator				iModerator;

		public ItunesSettings(Engine aEngine, TabHandlers aHandlers)
		{
			iEngine = aEngine;
			iHandlers = aHandlers;

			// Controls are created before the binding because its delegate reads
			// iFileSystemChooser, iTileItunesStatus and iITunesTileContainer in case it runs.
			CreateControls();

			iModerator = new XappModerator(aHandlers.Handler.WatchableThread, 3000);

			iBindingItunesStatus = new Binding<IItunesStatus>(iEngine.ItunesStatus, delegate(IItunesStatus item)		// current selected itunes location
			{
				iFileSystemChooser.Value = item.Location;

				// The chooser is updated outside the moderator, so it follows the engine
				// immediately; only the tile swap is scheduled, with IsRefreshing as the flag.
				iModerator.Schedule(() =>
				{
					TileItunesStatus tilePrevious = iTileItunesStatus;
					// The title is carried over from the previous tile, which starts as "iTunes
					// xml", while the description becomes the reported location.
					iTileItunesStatus = new TileItunesStatus(iEngine, tilePrevious.Title, item.Location, item.IsRefreshing, iButtonsContainer);
					iITunesTileContainer.Update(iTileItunesStatus, tilePrevious);
				}, item.IsRefreshing);
			}
			);
		}

		private void CreateControls()
		{
			iContainer = iHandlers.HandlerOhJ.CreateScroller(new JScrollerOptions()).WithClass("body-contentcontainer").WithClass("itunes-settings");

			iButtonsContainer = iHandlers.Handler.CreateContainer().WithClass("itunes-buttons");

			// Every logical drive is offered as a root in the chooser.
			List<string> drives = new List<string>(System.Environment.GetLogicalDrives());
			JFileSystemChooserOptions options = new JFileSystemChooserOptions();
			options.BreadcrumbOptions.Separator = System.IO.Path.DirectorySeparatorChar.ToString();
			options.BrowseBtnText = "Browse";
			options.DefaultPath = iEngine.ItunesDefaultLocation;
			options.SearchPattern = "*.xml";

			iFileSystemChooser = iHandlers.HandlerOhJ.CreateFileSystemChooser(JFileSystemChooserMode.ChooserModeFile, drives, options);
			iFileSystemChooser.AddClass("itunes-choosebutton");
			iFileSystemChooser.Select += new EventHandler<EventArgs>(delegate(object s, EventArgs e)
			{
				try
				{
					// Any exception from SetItunesLocation, whatever its type, is reported as an
					// invalid file choice.
					iEngine.SetItunesLocation(iFileSystemChooser.Value);
				}
				catch
				{
					string title = "Sorry";
					string reason = "You have chosen an invalid file.";
					ErrorDialog dialog = new ErrorDialog(iHandlers);
					dialog.ReportError(title, reason);
				}
			}
			);
			// The chooser and the Default button go into iButtonsContainer, which is then handed
			// to every status tile so that their view shows them.
			iButtonsContainer.Add(iFileSystemChooser);

			iDefaultButton = iHandlers.Handler.CreateButton("Default").WithClass("itunes-defaultbutton").WithClass("hand");
			iDefaultButton.Click += new EventHandler<EventArgs>(delegate(object s, EventArgs e)
			{
				iEngine.SetItunesLocation(iEngine.ItunesDefaultLocation);
			}
			);
			iButtonsContainer.Add(iDefaultButton);

			// Until the first status arrives, the tile shows the default location and a refresh
			// that is not in progress.
			iTileItunesStatus = new TileItunesStatus(iEngine, "iTunes xml", iEngine.ItunesDefaultLocation, false, iButtonsContainer);
			iITunesTileContainer = new TileContainer(iHandlers, iTileItunesStatus);

			iContainer.Add(iITunesTileContainer.Container);
		}

		public JScroller Container
		{
			get
			{
				return iContainer;
			}
		}

		public void Dispose()
		{
			// The moderator and the binding are disposed first, so no scheduled tile swap or
			// status callback reaches the container after it has been cleared.
			iModerator.Dispose();
			iBindingItunesStatus.Dispose();

			iContainer.Clear();
			iContainer.Dispose();
		}
	} // class ItunesSettings
} // namespace peldevio.co.uk
