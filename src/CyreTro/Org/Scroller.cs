/*
 * Options plus a container control whose markup carries horizontal and vertical scroll flags.
 * Child edits pass straight to the base container methods. Refresh decorates the client plugin
 * once, then asks it to recompute the scroller.
 */
using System;
using CyreTro.Os.App;


namespace CyreTro.Org
{
	public class JScrollerOptions
	{
		public JScrollerOptions()
		{
			HorizontalScroll = true;
			VerticalScroll = true;
		}
		
		public bool HorizontalScroll { get; set; }
		public bool VerticalScroll { get; set; }
	}
	
	public class JScroller : ContainerControl, IContainerControl, IBasicControl, IClickableControl
	{
		/// <summary>
		/// The flags are lowercased, so true becomes "true" in the data attributes.
		/// </summary>
		internal JScroller(IModuleControl aModuleControl, JScrollerOptions aOptions)
			: base(aModuleControl, "<div id='{0}' data-ohj='ohjscroller' data-hscroll='{1}' data-vscroll='{2}'></div>", aModuleControl.Id, aOptions.HorizontalScroll.ToString().ToLower(), aOptions.VerticalScroll.ToString().ToLower())
		{
		}

		/// <summary>
		/// Per-instance flag set by the first Refresh.
		/// </summary>
		bool iInitialized = false;
		
		public void Clear()
		{
			ControlClear();
		}

		public void Add(IControl aControl)
		{
			ControlAdd(aControl);
		}

		public void Insert(IControl aControl, uint aIndex)
		{
			ControlInsert(aControl, aIndex);
		}

		public void Move(uint aFrom, uint aTo)
		{
			ControlMove(aFrom, aTo);
		}
		
		public void Remove(uint aIndex)
		{
			ControlRemove(aIndex);
		}
		
		/// <summary>
		/// decoratePlugin runs only on the first call; every call, the first included, then runs
		/// refreshScroller.
		/// </summary>
		public void Refresh()
		{
			if (!iInitialized)
			{
				ControlEval (string.Format ("{0}.decoratePlugin()", iSelector));
				iInitialized = true;
			}

			ControlEval (string.Format("{0}.data('ohj').refreshScroller();", iSelector));
		}
	}
}
