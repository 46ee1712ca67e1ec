using CyreTro.Os.App;


namespace CyreTro.Org
{
	/// <summary>
	/// One row in the chooser list: folders open when clicked, files put their name in the textbox.
	/// </summary>
	public class VisualWatchableTreeItem : IControl
	{
		WatchableTreeItem iCurrentWatchableTreeItem;
		IContainerControl iContainer;
	
		public VisualWatchableTreeItem(IXappFormsTabHandler aXappTabHandler, ohJModuleTabHandler aJModuleTabHandler, WatchableTreeItem aWatchableTreeItem, WatchableTreeBrowser<WatchableTreeItem> aBrowser, ITextboxControl aTextbox)
		{
			iContainer = aXappTabHandler.CreateContainer();

			iContainer.Add(aJModuleTabHandler.CreateIcon(aWatchableTreeItem.IsLeaf ? "icon-file" : "icon-folder-open"));
			
			iContainer.Add(aXappTabHandler.CreateLabel(aWatchableTreeItem.Name));
			
			iContainer.Click += (s, e)=>{
				
				// Repeat clicks on the same folder row are ignored, so a double click does not step
				// down twice; a file row puts its name in the textbox on every click.
				if (iCurrentWatchableTreeItem == null || iCurrentWatchableTreeItem != aWatchableTreeItem)
				{
		
					if (!aWatchableTreeItem.IsLeaf)
					{
						iCurrentWatchableTreeItem = aWatchableTreeItem;
						aBrowser.Down(aWatchableTreeItem);
					}
					else
					{
						aTextbox.Text = aWatchableTreeItem.Name;
					}
				}
			};

		}

		#region IControl implementation

		public string Id {
			get { return iContainer.Id; }
		}

		public void Dispose ()
		{
			iContainer.Dispose();
		}

		#endregion
	}
}
