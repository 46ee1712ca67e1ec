/*
 * Builds the library settings page inside a scroller. The page holds a header, a folder chooser
 * that adds locations through Engine.Add, and a "No locations selected" label. It also holds a
 * container of per-folder FolderControl items and a tile for the Various Artists text.
 * BindingUnordered keeps one FolderControl per watched folder, ordered by FolderStatusComparer. A
 * count binding switches between the empty label and the folder container. A string binding
 * replaces the Various Artists tile whenever the engine's text changes.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;
using CyreTro.MediaServer.Server;
using CyreTro.Org;
using CyreTro.MediaServer;

namespace peldevio.co.uk
{
	class LibrarySettings : IDisposable
	{
		private readonly Engine										iEngine;
		private readonly TabHandlers								iHandlers;
		private IContainerControl									iFoldersContainer;
		private readonly BindingUnordered<IWatchable<IFolderStatus>> iBindingFolders;

		private JScroller											iContainer;
		private JFileSystemChooser									iFileSystemChooser;
		private ILabelControl										iLabelHeader;
		private Binding<string>										iBindingVariousArtists;
		private TileString											iVariousArtistsTile;
		private TileContainer										iVariousArtistsTileContainer;
		private ILabelControl										iLabelNoFolders;
		private Binding<uint>										iBindingFolderCount;

		public LibrarySettings(Engine aEngine, TabHandlers aHandlers)
		{
			iEngine = aEngine;
			iHandlers = aHandlers;

			// CreateControls must run first because the bindings below use iFoldersContainer,
			// iVariousArtistsTile, iVariousArtistsTileContainer and iLabelNoFolders.
			CreateControls();

			// Each folder watchable yields its own FolderControl, which registers itself as a
			// watcher of that folder.
			iBindingFolders = new BindingUnordered<IWatchable<IFolderStatus>>(iEngine.Folders, iFoldersContainer, delegate(IWatchable<IFolderStatus> item)
				{
					return new FolderControl(item, iHandlers, iEngine);
				},
				new FolderStatusComparer()
		       );

			iBindingVariousArtists = new Binding<string>(iEngine.VariousArtistsText, delegate(string s)
		    {
				// The new tile copies the current one and then takes the new value.
				// iVariousArtistsTile is only reassigned after Update, so the container gets both
				// the new tile and the one it replaces.
				TileString tile = new TileString(iVariousArtistsTile)
				{
					Value = s
				};
				iVariousArtistsTileContainer.Update(tile, iVariousArtistsTile);
				iVariousArtistsTile = tile;
			}
			);
			
			// Exactly one of the two is visible. With a count of 0 the label shows and the
			// container hides; with a count of 2 it is the other way round.
			iBindingFolderCount = new Binding<uint>(iBindingFolders.Count, delegate(uint c)
				{
					iLabelNoFolders.Visible = c == 0;
					iFoldersContainer.Visible = c != 0;
				}
				);
		}

		private void CreateControls()
		{
			iContainer = iHandlers.HandlerOhJ.CreateScroller(new JScrollerOptions()).WithClass("body-contentcontainer");

			// label introducing the 'add' file(s) button
			iLabelHeader = iHandlers.Handler.CreateLabel("My Locations").WithClass("content-header").WithClass("library-header");
			iContainer.Add(iLabelHeader);

			// the 'add' file(s) button
			List<string> drives = new List<string>(System.Environment.GetLogicalDrives());
			JFileSystemChooserOptions options = new JFileSystemChooserOptions();
			options.BreadcrumbOptions.Separator = System.IO.Path.DirectorySeparatorChar.ToString();
			options.BrowseBtnText = "Add";
			// The user's Music folder becomes the starting path only if it exists; otherwise the
			// chooser keeps its own default.
			string defaultPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic);
			if (System.IO.Directory.Exists(defaultPath))
			{
				options.DefaultPath = defaultPath;
			}

			iFileSystemChooser = iHandlers.HandlerOhJ.CreateFileSystemChooser(JFileSystemChooserMode.ChooserModeFolder, drives, options);
			iFileSystemChooser.AddClass("library-addbutton");
			iFileSystemChooser.Select += new EventHandler<EventArgs>(delegate(object s, EventArgs e)
			{
				try
				{
					iEngine.Add(iFileSystemChooser.Value, true);
				}
				catch (Exception ex)
				{
					string title = "Sorry";
					string reason = "";
					// Duplicate, overlapping and relative paths share one message. An invalid path
					// gets its own message, and any other exception leaves reason empty but still
					// opens the dialog.
					if (ex is FolderManagerDuplicatePathException || ex is FolderManagerOverlappingPathException || ex is FolderManagerRelativePathException)
					{
						reason = "You have chosen a folder which conflicts with an existing location.";
					}
					else if (ex is FolderManagerInvalidPathException)
					{
						reason = "You have chosen an invalid folder.";
					}

					ErrorDialog dialog = new ErrorDialog(iHandlers);
					dialog.ReportError(title, reason);
				}
			}
			);
			iContainer.Add(iFileSystemChooser);

			iLabelNoFolders = iHandlers.Handler.CreateLabel("No locations selected").WithClass("library-nofolderslabel").WithClass("tile");
			iContainer.Add(iLabelNoFolders);

			// this container will contain the individual folder tiles
			iFoldersContainer = iHandlers.Handler.CreateContainer().WithClass("library-folderscontainer");
			iContainer.Add(iFoldersContainer);
	
			// ActionSetValue sends edited text to the engine; the displayed value arrives later
			// through iBindingVariousArtists.
			iVariousArtistsTile = new TileString
			{
				Title = "Various Artists",
				Value = String.Empty,
				Description = "Default label for various artists in compilation albums",
				ActionSetValue = delegate(string s)
				{
					iEngine.SetVariousArtistsText(s);
				},
				Validate = delegate (String s)
				{
					// Validate returns false only for an empty string.
					return (s != String.Empty);
				}
			};
			iVariousArtistsTileContainer = new TileContainer(iHandlers, iVariousArtistsTile);
			iContainer.Add(iVariousArtistsTileContainer.Container);
	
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
			// The count binding is disposed before iBindingFolders because it watches
			// iBindingFolders.Count.
			iBindingFolderCount.Dispose();
			iBindingVariousArtists.Dispose();
			iBindingFolders.Dispose();

			iContainer.Clear();
			iContainer.Dispose();
		}
	} // class LibrarySettings
} // namespace peldevio.co.uk
