/*
 * Holds the chooser's button and label texts, default path, search pattern, folder polling
 * interval and breadcrumb options, with defaults set in the constructor. Several texts carry icon
 * markup. The chooser reads these values while building its button, dialog and tree.
 */
using System;


namespace CyreTro.Org
{
	public class JFileSystemChooserOptions
	{
		public JFileSystemChooserOptions()
		{
			DefaultPath = String.Empty;
			
			BrowseBtnText = "Browse...";
			SelectFileText = "File name:";
			SelectDriveText = "Select a drive...";
			SaveBtnText = "<i class='icon-ok'></i> Save";
			OpenBtnText = "<i class='icon-ok'></i> Open";
			CancelBtnText = "<i class='icon-remove'></i> Cancel";
			SearchPattern = String.Empty;
			NoFileSelectedText = "No File Selected";
			
			// Passed to WatchableTreeFileSystem as its folder check interval.
			FolderCheckInterval = 2000;
			
			BreadcrumbOptions = new JBreadcrumbOptions();
		}

		public string BrowseBtnText { get; set; }
		public string SelectFileText { get; set; }
		public string SaveBtnText { get; set; }
		public string OpenBtnText { get; set; }
		public string CancelBtnText { get; set; }
		public string SearchPattern{ get; set; }
		public string NoFileSelectedText { get; set; }
		/// <summary>
		/// Also overwritten by the chooser's Value setter.
		/// </summary>
		public string DefaultPath { get; set; }
		public string SelectDriveText { get; set; }

		public double FolderCheckInterval { get; set; }
		
		public JBreadcrumbOptions BreadcrumbOptions { get; set; }
	}

}
