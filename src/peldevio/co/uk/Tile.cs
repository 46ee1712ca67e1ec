/*
 * Base model for settings tiles, holding a title, description, icon, navigation link and on state
 * that only this assembly may set. Subclasses supply CreateView. The copy constructor lets a
 * replacement tile inherit these shared fields from the tile it supersedes.
 */
using CyreTro.Os.App;

namespace peldevio.co.uk
{
	abstract class Tile
	{
		#region constructors

		internal Tile()
		{
			// A new tile starts switched on, while a copied tile takes IsOn from its source.
			IsOn = true;
		}

		internal Tile(Tile aTile)
		{
			Title = aTile.Title;
			Description = aTile.Description;
			IconUri = aTile.IconUri;
			IsOn = aTile.IsOn;
			IconNavigationLink = aTile.IconNavigationLink;
		}
		#endregion // constructors

		#region properties

		public string Title
		{
			get;
			internal set;
		}

		public string Description
		{
			get;
			internal set;
		}

		public string IconUri
		{
			get;
			internal set;
		}

		public bool IsOn
		{
			get;
			internal set;
		}

		public string IconNavigationLink
		{
			get;
			internal set;
		}

		#endregion // properties

		#region methods

		public abstract ITileView CreateView(TabHandlers aHandlers);

		#endregion // methods

	} // class Tile

} // namespace peldevio.co.uk
