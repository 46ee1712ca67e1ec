/*
 * Renders an <i> element whose class is the given icon class, such as icon-file.
 */
using CyreTro.Os.App;


namespace CyreTro.Org
{
	public class JIcon : Control
	{
		internal JIcon(IModuleControl aModuleControl, string aIcon)
			: base(aModuleControl, "<i id='{0}' class='{1}'></i>", aModuleControl.Id, aIcon)
		{
		}
	}
}
