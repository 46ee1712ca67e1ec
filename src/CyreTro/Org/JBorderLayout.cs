/*
 * Builds a five-region border layout. The options object holds the pixel sizes of the four edge
 * regions, and the layout control writes them into data attributes on its root div. It then
 * creates five child containers through the tab handler, tags each with a region class and adds
 * them as its children. Callers fill the regions through the Top, Left, Middle, Right and Bottom
 * properties, which are fixed once the constructor has run.
 */
using CyreTro.Os.App;

namespace CyreTro.Org
{
    /// <summary>
    /// Holds the four edge sizes in pixels. Each starts at 0, and no range check is made, so any
    /// integer set here is written into the markup as given.
    /// </summary>
    public class JBorderLayoutOptions
    {
        private int iTopHeightPx;
        private int iBottomHeightPx;
        private int iLeftWidthPx;
        private int iRightWidthPx;
        
        public JBorderLayoutOptions()
        {
            TopHeightPx = 0;
            BottomHeightPx = 0;
            LeftWidthPx = 0;
            RightWidthPx = 0;
        }
        
        public int TopHeightPx { 
            get 
            { 
                return iTopHeightPx; 
            } set 
            { 
                iTopHeightPx = value; 
            } 
        }
        
        public int BottomHeightPx { 
            get 
            { 
                return iBottomHeightPx; 
            } set 
            { 
                iBottomHeightPx = value; 
            } 
        }
        
        public int LeftWidthPx { 
            get 
            { 
                return iLeftWidthPx; 
            } 
            set 
            { 
                iLeftWidthPx = value; 
            } 
        }
        
        public int RightWidthPx { 
            get 
            { 
                return iRightWidthPx; 
            } set 
            { 
                iRightWidthPx = value; 
            } 
        }

    }

    /// <summary>
    /// The regions are created and added in the order Top, Left, Middle, Right, Bottom, so that is
    /// also their child index order inside the layout.
    /// </summary>
    public class JBorderLayout : JContainerControl, IControl
    {
        private IContainerControl iTop;
        private IContainerControl iLeft;
        private IContainerControl iMiddle;
        private IContainerControl iRight;
        private IContainerControl iBottom;

        /// <summary>
        /// The format arguments run top, left, right, bottom to match placeholders {1} to {4}. For
        /// example, with TopHeightPx 40 and the rest 0, the root gets data-topheight='40px',
        /// data-leftwidth='0px' and so on.
        /// </summary>
        internal JBorderLayout(IModuleControl aModuleControl, IXappFormsTabHandler aXappTabHandler, ohJModuleTabHandler aJModuleTabHandler, JBorderLayoutOptions aOptions) : base(aModuleControl, "<div id='{0}' data-ohj='ohjborderlayout' data-topheight='{1}px' data-leftwidth='{2}px' data-rightwidth='{3}px' data-bottomheight='{4}px'></div>", aModuleControl.Id, aOptions.TopHeightPx, aOptions.LeftWidthPx, aOptions.RightWidthPx, aOptions.BottomHeightPx) {
            Top = aXappTabHandler.CreateContainer().WithClass("ohjborderlayout-top");
            Left = aXappTabHandler.CreateContainer().WithClass("ohjborderlayout-left");
            Middle = aXappTabHandler.CreateContainer().WithClass("ohjborderlayout-middle");
            Right = aXappTabHandler.CreateContainer().WithClass("ohjborderlayout-right");
            Bottom = aXappTabHandler.CreateContainer().WithClass("ohjborderlayout-bottom");
            
            // The adds run after all five assignments, so each ControlAdd receives an already
            // created container.
            ControlAdd(Top);
            ControlAdd(Left);
            ControlAdd(Middle);
            ControlAdd(Right);
            ControlAdd(Bottom);
        }
        
        /// <summary>
        /// The setters are private, so a region cannot be replaced from outside; change its
        /// contents instead.
        /// </summary>
        public IContainerControl Top {
            get 
            { 
                return iTop; 
            } private set {
                iTop = value;
            }
        }
        
        public IContainerControl Left { 
            get
            {
                return iLeft;
            }
            private set {
                iLeft = value;
            }
        }
        
        public IContainerControl Middle { 
            get
            {
                return iMiddle;
            }
            private set {
                iMiddle = value;
            }
        }
        
        public IContainerControl Right { 
            get
            {
                return iRight;
            }
            private set {
                iRight = value;
            }
        }
        
        public IContainerControl Bottom { 
            get
            {
                return iBottom;
            }
            private set {
                iBottom = value;
            }
        }
    }

}
