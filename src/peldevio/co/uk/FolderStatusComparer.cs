using System;
using System.Collections.Generic;
using CyreTro.Os.App;
using CyreTro.MediaServer.Server;

namespace peldevio.co.uk
{
	/// <summary>
	/// Class determines the sort order of folder controls.
	/// </summary>
	class FolderStatusComparer : IComparer<IWatchable<IFolderStatus>>
	{
		/// <summary>
		/// Ordinal-by-culture string comparison on folder ids; ids are assumed non-null.
		/// </summary>
		public int Compare(IWatchable<IFolderStatus> x, IWatchable<IFolderStatus> y)
		{
			return x.Id.CompareTo(y.Id);
		}
	} // class FolderStatusComparer
} // namespace peldevio.co.uk
