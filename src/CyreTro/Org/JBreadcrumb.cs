/*
 * Shows a path as a row of crumbs in the client and keeps a server-side copy of that path. The
 * constructor sends the plugin its display options and registers the server handler for
 * "navigate". SetPath prepends the root, converts the segments to JSON and tells the client to go
 * there, while storing the path without the root. When a crumb is clicked, the client bridge added
 * by the first PathChanged subscriber reports its index, and OnPathChanged trims the stored path
 * before raising PathChanged. GetPath and Value return the stored segments, and GetFullPath puts
 * the root back in front.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.Org
{
    /// <summary>
    /// Defaults: chevron icon markup for the three indicators, no drop-down, a backslash separator
    /// and an empty root.
    /// </summary>
    public class JBreadcrumbOptions
    {
        private string iDropDownIndicator;
        private string iScrollLeftIndicator;
        private string iScrollRightIndicator;
        private bool iShowDropDown;
        private string iSeparator;
        private string iRoot;

        public JBreadcrumbOptions()
        {
            DropDownIndicator = "<i class='icon-chevron-down'></i>";
            ScrollLeftIndicator = "<i class='icon-chevron-backward'></i>";
            ScrollRightIndicator = "<i class='icon-chevron-forward'></i>";
            ShowDropDown = false;
            Separator = @"\";
            Root = string.Empty;
        }
        
        public string DropDownIndicator { get { return iDropDownIndicator; } set { iDropDownIndicator = value; } }
        
        public string ScrollLeftIndicator { get { return iScrollLeftIndicator; } set { iScrollLeftIndicator = value; } }
        
        public string ScrollRightIndicator { get { return iScrollRightIndicator; } set { iScrollRightIndicator = value; } }
        
        public bool ShowDropDown { get { return iShowDropDown; } set { iShowDropDown = value; } }
        
        public string Separator { get { return iSeparator; } set { iSeparator = value; } }
        
        public string Root { get { return iRoot; } set { iRoot = value; } }

    }

    public class JBreadcrumb : Control, IControl, IBasicControl, IPathControl
    {
        private EventHandler<EventArgs> iPathChanged;
        /// <summary>
        /// Holds the path as last passed to SetPath, without the root. It is null until SetPath
        /// runs.
        /// </summary>
        private IEnumerable<string> iValue;
        private string iRoot;
        private JBreadcrumbOptions iOptions;

        internal JBreadcrumb(IModuleControl aModuleControl, JBreadcrumbOptions aOptions) : base(aModuleControl, "<div id='{0}' data-ohj='ohjbreadcrumb'></div>", aModuleControl.Id) {
            iOptions = aOptions;
            iRoot = aOptions.Root;
            // bool.ToString gives "True" or "False", so ToLower turns it into a JavaScript
            // literal. The three indicators are placed inside double quotes exactly as given, so
            // their markup must not contain unescaped double quotes; the defaults use single
            // quotes for that reason. Only the separator goes through EncodeJsonString.
            ControlEval(string.Format("{0}.ohjbreadcrumb({{showdropdown: {1}, overflowdown:\"{2}\", overflowleft:\"{3}\", overflowright:\"{4}\", separator:{5} }});", iSelector, aOptions.ShowDropDown.ToString().ToLower(), aOptions.DropDownIndicator, aOptions.ScrollLeftIndicator, aOptions.ScrollRightIndicator, aOptions.Separator.EncodeJsonString()));

            ControlRegisterEventHandler("navigate", OnPathChanged);
        }

        /// <summary>
        /// Only stores the root for later SetPath and GetFullPath calls. Nothing is sent to the
        /// client, so the crumbs on screen change only at the next SetPath.
        /// </summary>
        public void SetRoot(string aRoot)
        {
            iRoot = aRoot;
        }
        
        /// <summary>
        /// Example: with root "Home" and path ["A", "B\C"], the client receives entries for "Home",
        /// "A" and "B/C", each using the same text for value and name. Backslashes become slashes
        /// only in what is sent, not in the stored path.
        /// </summary>
        public void SetPath(IEnumerable<string> aPath)
        {
            List<string> xFullPath = aPath.ToList();
            xFullPath.Insert(0, iRoot);
            
            JsonArray xJson = new JsonArray(
                
                xFullPath.Select(path => {
                        JsonObject xPair = new JsonObject();
                        xPair.Add("value", new JsonString(path.Replace("\\","/")));
                        xPair.Add("name", new JsonString(path.Replace("\\","/")));
                        return xPair;
                    }

                    )




                );

            iValue = aPath;
            
            ControlEval(string.Format("{0}.data('ohj').go({1});", iSelector, xJson.Serialise()));
        }
        
        public IEnumerable<string> GetPath()
        {
            return iValue;
        }

        /// <summary>
        /// SetPath must have run first, since ToList on a null iValue throws ArgumentNullException.
        /// Each call returns a new list.
        /// </summary>
        public IEnumerable<string> GetFullPath()
        { 
            List<string> xFullPath = iValue.ToList();
            xFullPath.Insert(0, iRoot);

            return xFullPath;
        }
        
        private void OnPathChanged(IDictionary<string,string> aProperties)
        {
            int index;
            // A missing or non-numeric index leaves the path unchanged but still raises
            // PathChanged. Take is lazy, so iValue becomes a query over the previous sequence;
            // with ["A", "B", "C"] stored and index 2, it yields ["A", "B"].
            if (!string.IsNullOrEmpty(aProperties["index"]) && int.TryParse(aProperties["index"], out index)) {
                iValue = iValue.Take(index);
            }
            if (iPathChanged != null)
                iPathChanged(this, new EventArgs());
        }
        
        /// <summary>
        /// The client listener is attached only when the first handler is added and detached when
        /// the last one is removed, so one bridge exists however many handlers subscribe. The
        /// server route registered in the constructor stays in place either way.
        /// </summary>
        public event EventHandler<EventArgs> PathChanged {
            add { 
                if(iPathChanged == null) {
                    ControlEval(string.Format("{0}.on('navigate',function(event,crumbs,index) {{ xappforms.tx('{1}', 'navigate',[['value',JSON.stringify(crumbs)],['index',index]]); }});", iSelector, Id));
                }
                iPathChanged += value; 
            }
            remove { 
                iPathChanged -= value;
                if(iPathChanged == null) {
                    ControlEval(string.Format("{0}.off('navigate');", iSelector));
                }
            }
        }
        
        public IEnumerable<string> Value { 
            get { 
                return iValue;
            }
        }

        /// <summary>
        /// These explicit interface members only forward to the Control base class.
        /// </summary>
        uint IBasicControl.FadeIn {
            get {
                return base.FadeIn;
            }
            set {
                base.FadeIn = value;
            }
        }

        uint IBasicControl.FadeOut {
            get {
                return base.FadeOut;
            }
            set {
                base.FadeOut = value;
            }
        }
        
        bool IBasicControl.Visible {
            get {
                return base.Visible;
            }
            set {
                base.Visible = value;
            }
        }

        bool IBasicControl.Disabled {
            get {
                return base.Disabled;
            }
            set {
                base.Disabled = value;
            }
        }

        void IBasicControl.AddClass(string[] aClasses) {
            base.AddClass(aClasses);
        }
        
        void IBasicControl.RemoveClass(string[] aClasses) {
            base.RemoveClass(aClasses);
        }
        
        string IControl.Id {
            get {
                return base.Id;
            }
        }
    }

}
