/*
 * Renders a Browse button that opens a dialog for picking a folder or a file from a set of root
 * paths. The constructor sets the label, textbox and OK text for the mode, and
 * initFileSystemChooser adds only the button and an empty dialog. Each Browse click rebuilds the
 * dialog contents and calls InitRoot. InitRoot builds a file system tree, a browser over it, and
 * bindings that tie the browser to the breadcrumb, list and back/home buttons. DisposeRoot tears
 * these down on a drive change, on dialog close, on setting Value while the dialog is open, and on
 * Dispose. OK stores the chosen path segments in iValue, closes the dialog and raises Select;
 * Value joins those segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyreTro.Os.App;


namespace CyreTro.Org
{
	public class JFileSystemChooser : ContainerControl
	{
		/// <summary>
		/// File name split off DefaultPath in OPENFILE mode. It is copied into the textbox once the
		/// textbox exists at the end of a Browse click, and nothing in this class resets it.
		/// </summary>
		string iTextboxText = String.Empty;

	    internal JFileSystemChooser(IModuleControl aModuleControl, IXappFormsTabHandler aXappTabHandler, ohJModuleTabHandler aJModuleTabHandler, JFileSystemChooserMode aMode, IEnumerable<string> aRoot, JFileSystemChooserOptions aOptions)
	         	: base(aModuleControl, "<div id='{0}'></div>", aModuleControl.Id)
	    {
			iXappTabHandler = aXappTabHandler;
			iJModuleTabHandler = aJModuleTabHandler;
			iMode = aMode;
			iRoot = aRoot;
			iOptions = aOptions;

			// In folder modes iShowTextbox stays false and the tree lists folders only. OPENFILE
			// shows the textbox and also lists files. In any other mode these fields keep their
			// defaults.
			if (iMode == JFileSystemChooserMode.OPENFOLDER || iMode == JFileSystemChooserMode.SAVEFOLDER)
			{
				iLabelText = String.Empty;
				iSelectFiles = false;
			}
			else if(iMode == JFileSystemChooserMode.OPENFILE)
			{
				iLabelText = iOptions.SelectFileText;
				iShowTextbox = true;
				iSelectFiles = true;
			}


			// Both open modes use the Open text and SAVEFOLDER uses the Save text.
			if (iMode == JFileSystemChooserMode.OPENFOLDER || iMode == JFileSystemChooserMode.OPENFILE)
			{
				iOkBtnText = iOptions.OpenBtnText;
			}
			else if (iMode == JFileSystemChooserMode.SAVEFOLDER)
			{
				iOkBtnText = iOptions.SaveBtnText;
			}
			
			// Only the button and the empty dialog exist at this point; the directory layout is
			// built on every Browse click.
			initFileSystemChooser();
	    }

		readonly IXappFormsTabHandler iXappTabHandler;
		readonly ohJModuleTabHandler iJModuleTabHandler;
		
		JFileSystemChooserOptions iOptions;

		Binding<bool> iValidHandler;
		Binding<bool> iUpAvailableHandler;
		BindingTreeBrowser<WatchableTreeItem> iTreeHandler;
		BindingTreeBrowserPath<WatchableTreeItem> iPathHandler;

		JVirtualList iList;
		
		WatchableTreeFileSystem iWatchableTreeFileSystem;
		WatchableTreeBrowser<WatchableTreeItem> iBrowser;

		JButton iBtnBack;
		JButton iBtnHome;
		JBreadcrumb iBreadcrumb;
		ITextboxControl iTextbox;
		
		JDialog iDialog;

		IEnumerable<string> iRoot;
		JFileSystemChooserMode iMode;

		string iLabelText;
		bool iShowTextbox;
		string iOkBtnText;
		bool iSelectFiles;

		Dictionary<IContainerControl, string> iRootControls;
		Dictionary<string, IContainerControl> iRootString;
		
		IContainerControl iLayoutMessage;
		ILabelControl iMessage;
		IContainerControl iLayoutDirectory;
		
		List<string> iValue;

		JDropdown iDrives;

		/// <summary>
		/// Set by InitRoot and cleared by DisposeRoot, so Dispose skips the teardown when no root
		/// was ever opened.
		/// </summary>
		bool iRootInitialized = false;
		
		void initFileSystemChooser()
		{
			JButton btnBrowse = iJModuleTabHandler.CreateButton(iOptions.BrowseBtnText)
												  .WithClass("btn");
			
			btnBrowse.Vclick += iBtnBrowse_Click;

			iDialog = iJModuleTabHandler.CreateDialog(new JDialogOptions())
								        .WithClass("ohjfilesystemchooser-dialog");

		    iDialog.Close += iDialog_Close;
	
			ControlAdd(iDialog);
			ControlAdd(btnBrowse);
		}

		/// <summary>
		/// After breadcrumb navigation the old file name and message no longer apply, so both are
		/// cleared.
		/// </summary>
		void iBreadcrumb_PathChanged(object sender, EventArgs e)
		{
			HideMessage();
			iTextbox.Text = String.Empty;
		}

		/// <summary>
		/// Element 0 is a root and the remaining elements are folders below it. For {root, docs},
		/// the raw root selects the dropdown entry. The stripped root becomes the breadcrumb root
		/// and the file system's starting folder, and the browser is opened at docs through
		/// Skip(1).
		/// </summary>
		void InitRoot(IEnumerable<string> aPathCollection)
		{
			iRootInitialized = true;
			// Copied to a list so element 0 can be replaced without touching the caller's
			// sequence; every caller passes at least one element.
			var pathCollection = aPathCollection.ToList();
			var selected = pathCollection[0];

			pathCollection[0] = FileSystemHelper.StripRoot(pathCollection[0]);

			iBreadcrumb.SetRoot(pathCollection[0]);

			string initial = String.Empty;

			if (pathCollection != null && pathCollection.Count > 0)
			{
				initial = pathCollection[0];
			}

			// If building the tree fails, for example on an unreadable drive, the list is emptied
			// and the exception text is shown instead of propagating.
			try
			{
				iDrives.SelectedText = selected;

				iWatchableTreeFileSystem = new WatchableTreeFileSystem(iXappTabHandler.WatchableThread, iOptions.FolderCheckInterval, initial, iSelectFiles, iOptions.SearchPattern);
	            
				iBrowser     = new WatchableTreeBrowser<WatchableTreeItem>(iWatchableTreeFileSystem, pathCollection.Skip(1));
				iPathHandler = new BindingTreeBrowserPath<WatchableTreeItem>(iBrowser, iBreadcrumb);

				// Back is enabled only while the browser reports that it can go up.
				iUpAvailableHandler = new Binding<bool>(iBrowser.UpAvailable, x =>
					{
						iBtnBack.Disabled = !x;
						
					});

				// While the browser's path is invalid, the list and Home are disabled and a fixed
				// message is shown; the message hides again when the path becomes valid.
				iValidHandler = new Binding<bool>(iBrowser.Valid, x =>
					{
						iList.Disabled = !x;
						iBtnHome.Disabled = !x;

						if (!x)
						{
							iMessage.Text = "File Path cannot be accessed.";
							iLayoutMessage.Visible = true;
						}
						else
						{
							iMessage.Text = String.Empty;
							iLayoutMessage.Visible = false;
						}
					});
				
				// This binding fills iList with one row per tree item, each made by
				// CreateDirectoryItem.
				iTreeHandler = new BindingTreeBrowser<WatchableTreeItem>(iBrowser, CreateDirectoryItem, iList);
			}
			catch (Exception ex)
			{
				// Tells the list it has zero items, so no rows from the previous root stay
				// visible.
				iList.ContentsChanged (0);

				iMessage.Text = SanitiseMessage(ex.Message);
				iLayoutMessage.Visible = true;
			}
		}

		/// <summary>
		/// Only readable after InitRoot has created the file system; before that the field is null.
		/// </summary>
		public IWatchableThread WatchableThread {
			get { return iWatchableTreeFileSystem.WatchableThread; }
		}

		/// <summary>
		/// The bindings are disposed before the browser, and the browser before the file system it
		/// wraps, so nothing bound outlives what it observes.
		/// </summary>
		void DisposeRoot()
		{
			iRootInitialized = false;
			if (iTreeHandler != null) iTreeHandler.Dispose();
			if (iValidHandler != null) iValidHandler.Dispose();
			if (iPathHandler != null) iPathHandler.Dispose();
			if (iUpAvailableHandler != null) iUpAvailableHandler.Dispose();
			
			if (iBrowser != null) iBrowser.Dispose();
			if (iWatchableTreeFileSystem != null) iWatchableTreeFileSystem.Dispose();

		}

		/// <summary>
		/// Raised by OK after the dialog is closed and iValue is set.
		/// </summary>
		EventHandler<EventArgs> iSelect;

		public event EventHandler<EventArgs> Select
		{
			add { iSelect += value; }
			remove { iSelect -= value; }
		}
		
		/// <summary>
		/// OPENFILE needs a non-empty textbox, while both folder modes always accept. For a
		/// breadcrumb of {C:, docs} and textbox a.txt, iValue becomes {C:, docs, a.txt}.
		/// </summary>
		void iBtnOK_Vclick(object sender, EventArgs e)
		{
			HideMessage();

			if ((!string.IsNullOrEmpty(iTextbox.Text) && iMode == JFileSystemChooserMode.OPENFILE) || iMode == JFileSystemChooserMode.OPENFOLDER || iMode == JFileSystemChooserMode.SAVEFOLDER)
			{
				iValue = iBreadcrumb.GetFullPath().ToList();
				
				if (iMode == JFileSystemChooserMode.OPENFILE)
				{
					iValue.Add(iTextbox.Text);
				}

				iDialog.CloseDialog();

				if (iSelect != null) iSelect(this, new EventArgs());
			}
			else
			{
				// Only OPENFILE reaches this branch, so the message text is set only for that
				// mode.
				iLayoutMessage.Visible = true;

				if (iMode == JFileSystemChooserMode.OPENFILE)
				{
					iMessage.Text = iOptions.NoFileSelectedText;
				}
			}
		}
		
		void iBtnCancel_Vclick(object sender, EventArgs e)
		{
			iDialog.CloseDialog();
		}

		/// <summary>
		/// The whole directory layout is rebuilt on each click, and any earlier layout is disposed
		/// first.
		/// </summary>
		void iBtnBrowse_Click(object sender, EventArgs e)
		{
			if (iLayoutDirectory != null) iLayoutDirectory.Dispose();

			iDialog.OpenDialog();
			
			iLayoutDirectory = iXappTabHandler.CreateContainer().WithClass("ohjfilesystemchooser-directory");
			
			iDialog.Add(iLayoutDirectory);

			IContainerControl directoryHeader = iXappTabHandler.CreateContainer().WithClass("ohjfilesystemchooser-header");
			iLayoutDirectory.Add(directoryHeader);

				// The two maps link each root's list item and its root string both ways. The
				// reverse map is keyed by the stripped root.
				iRootControls = new Dictionary<IContainerControl, string>();
				iRootString = new Dictionary<string, IContainerControl>();
			
				var roots = iRoot.ToList();

				for (int i = 0; i < roots.Count; i++)
				{
					var tmpContainer = iXappTabHandler.CreateListItem();

					var tmpLink = iXappTabHandler.CreateLink("#");

					tmpLink.Add(iXappTabHandler.CreateLabel(string.Format("<i class='icon-hdd'></i> {0}", roots[i])));

					iRootControls[tmpContainer] = roots[i];
					iRootString[FileSystemHelper.StripRoot(roots[i])] = tmpContainer;
				}


			iLayoutMessage = iXappTabHandler.CreateContainer()
										    .WithClass("ohjfilesystemchooser-message");



			IContainerControl rootContainer = iXappTabHandler.CreateContainer()
															 .WithClass("ohjfilesystemchooser-drives");

			// The dropdown lists the raw root strings, and InitRoot selects an entry by matching
			// this text.
			iDrives = iJModuleTabHandler.CreateDropdown( new JDropdownOptions(){ LabelText = iOptions.SelectDriveText});

			iDrives.Items = roots;

			// Picking another drive tears down the current tree and reopens it at that drive.
			iDrives.Changed += iDrives_Changed;

			rootContainer.Add(iDrives);

			iLayoutDirectory.Add(rootContainer);
			iLayoutDirectory.Add(iXappTabHandler.CreateContainer().WithClass("clear clearfix"));
			
			iLayoutMessage.Visible = false;
			iLayoutMessage.FadeIn = 200;
			iLayoutMessage.FadeOut = 200;
			
			iMessage = iXappTabHandler.CreateLabel(String.Empty)
									  .WithClass("alert alert-error");
			
			iLayoutMessage.Add(iMessage);
			
			iLayoutDirectory.Add (iLayoutMessage);

			iBtnHome = iJModuleTabHandler.CreateButton("<i class='icon-home'></i>")
											.WithClass("btn", "ohjfilesystemchooser-navbar", "ohjfilesystemchooser-home");

			iBtnHome.Vclick += iBtnHome_Vclick;

			iLayoutDirectory.Add(iBtnHome);

			iBtnBack = iJModuleTabHandler.CreateButton("<i class='icon-arrow-left'></i>")
											.WithClass("btn", "ohjfilesystemchooser-navbar", "ohjfilesystemchooser-back");

			iBtnBack.Vclick += iBtnBack_Vclick;
				
			iLayoutDirectory.Add (iBtnBack);

			iBreadcrumb = iJModuleTabHandler.CreateBreadcrumb(iOptions.BreadcrumbOptions)
											.WithClass("ohjfilesystemchooser-breadcrumb");

			iBreadcrumb.PathChanged += iBreadcrumb_PathChanged;

			iLayoutDirectory.Add (iBreadcrumb);


			// The dropdown, message, back/home buttons, breadcrumb and list must all exist before
			// InitRoot runs below, because its bindings write to them.
			iList = iJModuleTabHandler.CreateVirtualList(new JVirtualListOptions())
									  .WithClass("ohjfilesystemchooser-list");

			iLayoutDirectory.Add (iList);

			// With no DefaultPath the first root opens. In OPENFILE a last segment holding a dot is
			// taken as a file name: for drive, docs, a.txt the tree opens at docs and the textbox
			// gets a.txt.
			if (iRoot.Count() > 0)
			{
				if (string.IsNullOrEmpty(iOptions.DefaultPath))
				{
					InitRoot(new List<string> { iRoot.FirstOrDefault() });
				}
				else
				{
					// GetDefaultPath maps DefaultPath onto the roots. An empty result means no
					// root matched, and the first root opens.
					var path = FileSystemHelper.GetDefaultPath(iRoot, FileSystemHelper.NormalizePath(iOptions.DefaultPath)).ToList();
	
					if (iMode == JFileSystemChooserMode.OPENFILE && path.Count > 0 && path.Last().IndexOf(".") != -1)
					{
						var fileName = path[path.Count - 1];
						path = path.Take(path.Count - 1).ToList();
						iTextboxText = fileName;
					}

					if (path.Count > 0)
					{
						InitRoot(path);
					}
					else
					{
						InitRoot(new List<string> { iRoot.FirstOrDefault() });
					}
				}
			}
			else
			{
				// An empty root set is only rejected when Browse is clicked, not in the
				// constructor.
				throw new Exception("At least one root must be defined");
			}
			
			JButton btnCancel = iJModuleTabHandler.CreateButton(iOptions.CancelBtnText)
												  .WithClass("btn", "ohjfilesystemchooser-cancel");

			btnCancel.Vclick += iBtnCancel_Vclick;

			iLayoutDirectory.Add(btnCancel);


			JButton	btnSubmit = iJModuleTabHandler.CreateButton(iOkBtnText)
												  .WithClass("btn", "ohjfilesystemchooser-ok");

			btnSubmit.Vclick += iBtnOK_Vclick;

			iLayoutDirectory.Add(btnSubmit);
			
			ILabelControl label = iXappTabHandler.CreateLabel(iLabelText)
												 .WithClass ("ohjfilesystemchooser-label");
			iLayoutDirectory.Add(label);

			iTextbox = iXappTabHandler.CreateTextbox()
				                      .WithClass("ohjfilesystemchooser-textbox");

			iLayoutDirectory.Add (iTextbox);

			// The textbox is created in every mode but stays visible only in OPENFILE.
			if (!iShowTextbox) iTextbox.Visible = false;

			// Clicking a file row in the list also writes into this textbox.
			iTextbox.Text = iTextboxText;
		}

		/// <summary>
		/// The tree is reopened at the top of the selected drive, so any folder depth from the
		/// previous drive is lost.
		/// </summary>
		void iDrives_Changed(object sender, EventArgs e)
		{
			HideMessage();
			DisposeRoot();

			JDropdown d = (JDropdown)sender;
			
			InitRoot(new List<string> { d.SelectedText});


		}

        /// <summary>
        /// The layout is nulled so the next Browse click does not dispose it a second time.
        /// </summary>
        void iDialog_Close(object sender, EventArgs e)
        {
            DisposeRoot();
            iLayoutDirectory.Dispose();
            iLayoutDirectory = null;
        }
		
		/// <summary>
		/// The file name belonged to the folder being left, so it is cleared.
		/// </summary>
		void iBtnBack_Vclick(object sender, EventArgs e)
		{
			HideMessage();
			iBrowser.Up();
			iTextbox.Text = String.Empty;
		}
		
		/// <summary>
		/// Home also clears the file name, because it changes the folder.
		/// </summary>
		void iBtnHome_Vclick(object sender, EventArgs e)
		{
			HideMessage();
			iBrowser.Home();
			iTextbox.Text = String.Empty;
		}

		/// <summary>
		/// Single quotes become double quotes and line breaks are dropped, so "Can't read\r\n"
		/// becomes "Can"t read".
		/// </summary>
		string SanitiseMessage(string aMessage)
		{
			return aMessage.Replace("'", "\"").Replace("\r", string.Empty).Replace("\n", string.Empty);
		}
		
		public void HideMessage()
		{
			if (iLayoutMessage.Visible) iLayoutMessage.Visible = false;
		}
		
		/// <summary>
		/// Factory handed to the tree binding. Each row gets the browser and textbox, so a click
		/// can step into a folder or fill in a file name.
		/// </summary>
		public IControl CreateDirectoryItem(WatchableTreeItem aItem)
		{
			return new VisualWatchableTreeItem(iXappTabHandler, iJModuleTabHandler, aItem, iBrowser, iTextbox);
		}

		public string Value
		{
			get
			{
				// If the first segment is the separator itself, joining would double it. With '/'
				// as separator, {"/", "home", "a.txt"} would give "//home/a.txt", but this branch
				// returns "/home/a.txt".
				if (iValue != null && iValue.Count > 0)
				{
					if (iValue[0].Equals(Path.DirectorySeparatorChar.ToString()))
					{
						return Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), iValue.Skip(1).ToArray());
					}
					
					return string.Join(Path.DirectorySeparatorChar.ToString(), iValue.ToArray());
				}
				
				return String.Empty;
			}
			
			set
			{
				// While the dialog is open, the tree reloads at the new path. The value is also
				// stored as DefaultPath for the next Browse. The getter keeps returning the last
				// OK result until OK is pressed again.
				if (iDialog.IsOpen)
				{
					DisposeRoot();

					List<string> path = FileSystemHelper.GetDefaultPath(iRoot, FileSystemHelper.NormalizePath(value)).ToList();
	
					// A path under no root opens the first root, as Browse does.
					InitRoot(path.Count > 0 ? path : new List<string> { iRoot.FirstOrDefault() });
				}

				iOptions.DefaultPath = value;
			}
		}
		
		
		public override void Dispose()
		{
			if (iRootInitialized) DisposeRoot();
			
			base.Dispose();
		}
	}
}
