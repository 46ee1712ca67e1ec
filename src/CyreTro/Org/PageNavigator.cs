/*
 * Options plus a container control whose markup carries the animation speed in data-speed.
 * NavigateToPage runs script on the client plugin to switch to the control with the given id.
 */
using System;
using CyreTro.Os.App;


namespace CyreTro.Org
{
	public class JPageNavigatorOptions
	{
		public JPageNavigatorOptions()
		{
			Speed = 300;
		}
		
		public int Speed { get; set; }
	}
	
	public class JPageNavigator : JContainerControl, IBasicControl
	{
		internal JPageNavigator(IModuleControl aModuleControl, JPageNavigatorOptions aOptions)
			: base(aModuleControl, "<div id='{0}' data-ohj='ohjpagenavigator' data-loadanimation='' data-speed='{1}'></div>", aModuleControl.Id, aOptions.Speed)
		{
		}
		
		public void NavigateToPage(string controlId, JPageNavigatorAnimation animation)
		{
			// The enum member's name is lowercased before it is put into the script, and the
			// second argument is always false.
			ControlEval(string.Format ("{0}.data('ohj').navigateToPage($('#{1}'),false,'{2}');", iSelector, controlId, animation.ToString().ToLower()));
		}
	}
}
