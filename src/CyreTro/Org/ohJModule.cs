using System;
using System.IO;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    /// <summary>The cyretro.org.j module.</summary>
    public class ohJModule : Module
    {
        private readonly ResourceFolder iResourceFolder;

        /// <summary>Create an instance of the ohJ module.</summary>
        /// <param name="aPath">A path to the .depends file for this module.</param>
        /// <param name="aRoot">A path prefix for all urls handled by this module. This prefix will be stripped off by tehn module before retrieving the resources for this module.</param>
        public ohJModule(string aPath, string aRoot) : base("cyretro.org.j")
        {
            // Maps file extensions to the content types sent with served resources. A file whose
            // extension is not in this map is handled by ResourceFolder, so adding a new kind of
            // asset (for example a font or an svg image) means adding its extension here.
            var types = new Dictionary<string, string>();
            types.Add(".css", "text/css");
            types.Add(".js", "text/javascript");
            types.Add(".png", "image/png");

            // Resources are served from the "http" subfolder next to the .depends file, so every
            // relative path in Initialise is resolved against that folder.
            var folder = Path.Combine(aPath, "http");
            // aRoot is passed through so the folder can strip the module's url prefix before
            // looking up a file on disk.
            iResourceFolder = new ResourceFolder(folder, types, aRoot);
        }

        /// <summary>
        /// Every resource request for this module is delegated to the resource folder; the path
        /// arrives already split into segments and the query string is passed through unchanged.
        /// </summary>
        public override IXappResource GetResource(IEnumerable<string> aPath, string aQuery)
        {
            return (iResourceFolder.GetResource(aPath, aQuery));
        }

        /// <summary>
        /// The order here is the order the tags are emitted into the page. The util, ui and xapp
        /// scripts come first because the widget scripts after them use what those define, such as
        /// the ohjui and xappforms objects the generated JavaScript calls.
        /// </summary>
        protected override void Initialise(IXappFormsHtmlHandler aHandler)
        {
            aHandler.AddStyleSheet("ohj.ui.css");
            aHandler.AddBodyScript("ohj.util.js");
            aHandler.AddBodyScript("ohj.ui.js");
            aHandler.AddBodyScript("ohj.xapp.js");

            // Add widgets in basic dependency order (and let web browser worry about any further dependency issues)
            aHandler.AddStyleSheet("switch/ohj.switch.css");
            // The switch script is added before the button script, following the basic dependency
            // order stated above.
            aHandler.AddBodyScript("switch/ohj.switch.js");
            aHandler.AddBodyScript("button/ohj.button.js");

            aHandler.AddStyleSheet("breadcrumb/ohj.breadcrumb.css");
            aHandler.AddBodyScript("breadcrumb/ohj.breadcrumb.js");

            aHandler.AddStyleSheet("scroller/ohj.scroller.css");
            aHandler.AddBodyScript("scroller/ohj.scroller.js");
            // The touch, pointer and touchoverflow scripts follow the core scroller script, which
            // they are loaded to work with.
            aHandler.AddBodyScript("scroller/ohj.scroller.touch.js");
            aHandler.AddBodyScript("scroller/ohj.scroller.pointer.js");
            aHandler.AddBodyScript("scroller/ohj.scroller.touchoverflow.js");

            aHandler.AddStyleSheet("virtuallist/ohj.virtuallist.css");
            aHandler.AddBodyScript("virtuallist/ohj.virtuallist.js");

            aHandler.AddStyleSheet("dialog/ohj.dialog.css");
            aHandler.AddBodyScript("dialog/ohj.dialog.js");

            aHandler.AddStyleSheet("dropdown/ohj.dropdown.css");
            aHandler.AddBodyScript("dropdown/ohj.dropdown.js");

            // Only a stylesheet is added for the file system chooser; no chooser script is
            // registered here.
            aHandler.AddStyleSheet("filesystemchooser/ohj.filesystemchooser.css");

            aHandler.AddStyleSheet("pagenavigator/ohj.pagenavigator.css");
            aHandler.AddBodyScript("pagenavigator/ohj.pagenavigator.js");

            aHandler.AddStyleSheet("borderlayout/ohj.borderlayout.css");
            aHandler.AddBodyScript("borderlayout/ohj.borderlayout.js");

            aHandler.AddStyleSheet("columnlayout/ohj.columnlayout.css");
            aHandler.AddBodyScript("columnlayout/ohj.columnlayout.js");

            // The carousel and the hold button have scripts but no stylesheet of their own.
            aHandler.AddBodyScript("carousel/ohj.carousel.js");

            aHandler.AddBodyScript("holdbutton/ohj.holdbutton.js");

            aHandler.AddStyleSheet("slider/ohj.slider.css");
            aHandler.AddBodyScript("slider/ohj.slider.js");

            aHandler.AddStyleSheet("progress/ohj.progress.css");
            aHandler.AddBodyScript("progress/ohj.progress.js");

            aHandler.AddStyleSheet("textbox/ohj.textbox.css");
            aHandler.AddBodyScript("textbox/ohj.textbox.js");

            aHandler.AddStyleSheet("datalist/ohj.datalist.css");
            aHandler.AddBodyScript("datalist/ohj.datalist.js");
        }

        /// <summary>Creates an instance of the tab handler.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <returns>An instance of ohj's tab handler.</returns>
        public ohJModuleTabHandler CreateTabHandler(IXappFormsTabHandler aTabHandler)
        {
            // Each tab handler binds this single module instance to one browser tab, so controls
            // created through it are placed in that tab.
            return (new ohJModuleTabHandler(this, aTabHandler));
        }

        /// <summary>Creates a J switch contol.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aValue">The initial state of the switch.</param>
        /// <returns>An instance of JSwitch.</returns>
        internal JSwitch CreateSwitch(IXappFormsTabHandler aTabHandler, bool aValue)
        {
            // Every factory below follows the same pattern: CreateControl allocates the underlying
            // module control, and with it the element id, for the given tab, then the widget wraps
            // it. A widget must never be constructed without going through CreateControl.
            return new JSwitch(CreateControl(aTabHandler), aValue);
        }

        /// <summary>Creates a J virtual list control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be specified to control the fetching/buffering of data.  A <see cref="JVirtualListOptions">object with default options set is available.</param>
        /// <returns>An instance of a JVirtualList control.</returns>
        internal JVirtualList CreateVirtualList(IXappFormsTabHandler aTabHandler, JVirtualListOptions aOptions)
        {
            return new JVirtualList(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Creates a J button control</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aContents">The Html contents of the button.</param>
        /// <returns>An instance of a JButton control</returns>
        internal JButton CreateButton(IXappFormsTabHandler aTabHandler, string aContents)
        {
            return new JButton(CreateControl(aTabHandler), aContents);
        }

        /// <summary>Creates a J link control</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aUri">The Uri to which he link should refer.</param>
        /// <returns>An instance of a JLink control</returns>
        internal JLink CreateLink(IXappFormsTabHandler aTabHandler, string aUri)
        {
            return new JLink(CreateControl(aTabHandler), aUri);
        }

        /// <summary>Create a J breadCrumb control</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">The options from which the breadcrumb is to be created.</param>
        /// <returns>An instance of a JBreadcrumb control</returns>
        internal JBreadcrumb CreateBreadcrumb(IXappFormsTabHandler aTabHandler, JBreadcrumbOptions aOptions)
        {
            return new JBreadcrumb(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>
        /// Creates an icon control from the class string in aIcon.
        /// </summary>
        internal JIcon CreateIcon(IXappFormsTabHandler aTabHandler, string aIcon)
        {
            return new JIcon(CreateControl(aTabHandler), aIcon);
        }

        /// <summary>Create a J FileSystemChooser control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aJModuleTabHandler">The instance of the <see cref="ohJModuleTabHandler">ohJ module</see> used to create this virtual list.</param>
        /// <param name="aMode">The Mode in which the filesystem chosser is to operate.</param>
        /// <param name="aRoot">The list of folders forming the root of the tree hierarchy which is being browsed by this control.</param>
        /// <returns>An instance of a JFileSystemChooser.</returns>
        internal JFileSystemChooser CreateFileSystemChooser(IXappFormsTabHandler aTabHandler, ohJModuleTabHandler aJModuleTabHandler, JFileSystemChooserMode aMode, IEnumerable<string> aRoot)
        {
            // This overload supplies a freshly constructed default options object, so callers that
            // pass no options get the chooser defaults.
            return new JFileSystemChooser(CreateControl(aTabHandler), aTabHandler, aJModuleTabHandler, aMode, aRoot, new JFileSystemChooserOptions());
        }

        /// <summary>Create a J FileSystemChooser control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aJModuleTabHandler">The instance of the <see cref="ohJModuleTabHandler">ohJ module</see> used to create this virtual list.</param>
        /// <param name="aMode">The Mode in which the filesystem chosser is to operate.</param>
        /// <param name="aRoot">The list of folders forming the root of the tree hierarchy which is being browsed by this control.</param>
        /// <param name="aOptions">Various options that control the operation of the file system chooser.</param>
        /// <returns>An instance of a JFileSystemChooser.</returns>
        internal JFileSystemChooser CreateFileSystemChooser(IXappFormsTabHandler aTabHandler, ohJModuleTabHandler aJModuleTabHandler, JFileSystemChooserMode aMode, IEnumerable<string> aRoot, JFileSystemChooserOptions aOptions)
        {
            return new JFileSystemChooser(CreateControl(aTabHandler), aTabHandler, aJModuleTabHandler, aMode, aRoot, aOptions);
        }

        /// <summary>Create a J Dialog control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be specified to control the content and behaviour of the dialog.  A default options object is available.</param>
        /// <returns>An instance of a JDialog.</returns>
        internal JDialog CreateDialog(IXappFormsTabHandler aTabHandler, JDialogOptions aOptions)
        {
            return new JDialog(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a J Dropdown control</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">The options to be used to initialize the dropdown.</param>
        /// <returns>An instance of a JDropdown.</returns>
        internal JDropdown CreateDropdown(IXappFormsTabHandler aTabHandler, JDropdownOptions aOptions)
        {
            return new JDropdown(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a J Scroller control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be specified to control the content and behaviour of the scroller.</param>
        /// <returns>An instance of a JScroller.</returns>
        internal JScroller CreateScroller(IXappFormsTabHandler aTabHandler, JScrollerOptions aOptions)
        {
            return new JScroller(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a J PageNavigator control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the page navigator.</param>
        /// <returns>An instance of a J Page Navgator control</returns>
        internal JPageNavigator CreatePageNavigator(IXappFormsTabHandler aTabHandler, JPageNavigatorOptions aOptions)
        {
            return new JPageNavigator(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a J Border Layout control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the border layout.</param>
        /// <param name="aJModuleTabHandler">The instance of the <see cref="ohJModuleTabHandler">ohJ module</see> used to create this control.</param>
        /// <returns>An instance of a J Border Layout control</returns>
        internal JBorderLayout CreateBorderLayout(IXappFormsTabHandler aTabHandler, ohJModuleTabHandler aJModuleTabHandler, JBorderLayoutOptions aOptions)
        {
            // The border layout receives both the raw tab handler and the module tab handler.
            return new JBorderLayout(CreateControl(aTabHandler), aTabHandler, aJModuleTabHandler, aOptions);
        }

        /// <summary>Create a J Column Layout control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the column layout.</param>
        /// <param name="aJModuleTabHandler">The instance of the <see cref="ohJModuleTabHandler">ohJ module</see> used to create this column layout.</param>
        /// <returns>An instance of a J Column Layout control</returns>
        internal JColumnLayout CreateColumnLayout(IXappFormsTabHandler aTabHandler, ohJModuleTabHandler aJModuleTabHandler, JColumnLayoutOptions aOptions)
        {
            // aJModuleTabHandler is accepted for symmetry with CreateBorderLayout but is not
            // passed to the column layout.
            return new JColumnLayout(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a J Carousel control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the carousel.</param>
        /// <returns>An instance of a J Carousel control</returns>
        internal JCarousel CreateCarousel(IXappFormsTabHandler aTabHandler, JCarouselOptions aOptions)
        {
            return new JCarousel(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a simple Html container control just so that something can be disabled, disabling a container will also disable all of its contents</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <returns>An instance of a JContainer.</returns>
        internal JContainer CreateContainer(IXappFormsTabHandler aTabHandler)
        {
            return new JContainer(CreateControl(aTabHandler));
        }

        /// <summary>Create a J Hold Button control.</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the hold button.</param>
        /// <param name="aContents">The contents of the button.</param>
        /// <returns>An instance of a J HoldButton</returns>
        internal JHoldButton CreateHoldButton(IXappFormsTabHandler aTabHandler, JHoldButtonOptions aOptions, string aContents)
        {
            return new JHoldButton(CreateControl(aTabHandler), aOptions, aContents);
        }

        /// <summary>Create a J slider control</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">The default options for the slider.</param>
        /// <returns>An instance of a J Slider.</returns>
        internal JSlider CreateSlider(IXappFormsTabHandler aTabHandler, JSliderOptions aOptions)
        {
            return new JSlider(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>Create a J textbox control</summary>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        /// <param name="aOptions">The default options for the textbox.</param>
        /// <returns>An instance of a J Textbox.</returns>
        internal JTextbox CreateTextbox(IXappFormsTabHandler aTabHandler, JTextboxOptions aOptions)
        {
            return new JTextbox(CreateControl(aTabHandler), aOptions);
        }

        /// <summary>
        /// Creates a label control showing aText.
        /// </summary>
        internal JLabel CreateLabel(IXappFormsTabHandler aTabHandler, string aText)
        {
            return new JLabel(CreateControl(aTabHandler), aText);
        }

        /// <summary>
        /// Creates a data list control from the given options.
        /// </summary>
        internal JDataList CreateDataList(IXappFormsTabHandler aTabHandler, JDataListOptions aOptions)
        {
            return new JDataList(CreateControl(aTabHandler), aOptions);
        }
    }

    /// <summary>A tab handler for the ohj module.</summary>
    public class ohJModuleTabHandler
    {
        private readonly ohJModule iModule;
        private readonly IXappFormsTabHandler iTabHandler;

        /// <summary>Create ohJModuleTabHandler.</summary>
        /// <param name="aModule">The module to which this tabhandler is bound.</param>
        /// <param name="aTabHandler">The xapp file system for this module.</param>
        internal ohJModuleTabHandler(ohJModule aModule, IXappFormsTabHandler aTabHandler)
        {
            // Both references are fixed at construction and never change, so every control made
            // through this object belongs to the same module and tab.
            iModule = aModule;
            iTabHandler = aTabHandler;
        }

        /// <summary>Create a switch control in a tab.</summary>
        /// <param name="aValue">The initial value of the switch.</param>
        /// <returns>An instance of a switch control.</returns>
        public JSwitch CreateSwitch(bool aValue)
        {
            return (iModule.CreateSwitch(iTabHandler, aValue));
        }

        /// <summary>Creates a J button control</summary>
        /// <param name="aContents">Html contents of the button.</param>
        /// <returns>An instance of a J button control</returns>
        public JButton CreateButton(string aContents)
        {
            return iModule.CreateButton(iTabHandler, aContents);
        }

        /// <summary>Create a J virtual list control.</summary>
        /// <param name="aOptions">Various options that can be specified to control the fetching/buffering of data.  A <see cref="JVirtualListOptions">object with default options set is available.</param>
        ///  <returns>An instance of a J Virtual List control</returns>
        public JVirtualList CreateVirtualList(JVirtualListOptions aOptions)
        {
            return iModule.CreateVirtualList(iTabHandler, aOptions);
        }

        /// <summary>Creates a J Breadcrumb control</summary>
        /// <param name="aOptions">The options to be used to create the breadcrumb</param>
        /// <returns>An instance of a J Breadcrumb control.</returns>
        public JBreadcrumb CreateBreadcrumb(JBreadcrumbOptions aOptions)
        {
            return iModule.CreateBreadcrumb(iTabHandler, aOptions);
        }

        /// <summary>Create a J Icon control.</summary>
        /// <param name="aIcon">The classes from which the icon is to be created.</param>
        /// <returns>An instance of a J Icon control.</returns>
        public JIcon CreateIcon(string aIcon)
        {
            return iModule.CreateIcon(iTabHandler, aIcon);
        }

        /// <summary>Create a J FileSystemChooser control.</summary>
        /// <param name="aMode">The Mode in which the filesystem chosser is to operate.</param>
        /// <param name="aPath">The list of folders forming the root of the tree hierarchy which is being browsed by this control.</param>
        /// <param name="aOptions">Various options that control the operation of the file system chooser.</param>
        /// <returns>An instance of a J FileSystemChooser control.</returns>
        public JFileSystemChooser CreateFileSystemChooser(JFileSystemChooserMode aMode, IEnumerable<string> aPath, JFileSystemChooserOptions aOptions)
        {
            // Passes itself along so the chooser can create further controls in the same tab.
            return iModule.CreateFileSystemChooser(iTabHandler, this, aMode, aPath, aOptions);
        }

        /// <summary>Create a J Dialog control.</summary>
        /// <param name="aOptions">The options represent the content and behaviour of the dialog.  A default options object is available.</param>
        /// <returns>An instance of a J Dialog control.</returns>
        public JDialog CreateDialog(JDialogOptions aOptions)
        {
            return iModule.CreateDialog(iTabHandler, aOptions);
        }

        /// <summary>Create a J Dropdown control</summary>
        /// <param name="aOptions">The options to be used to initialize the dropdown.</param>
        /// <returns>An instance of a J Dropdown control.</returns>
        public JDropdown CreateDropdown(JDropdownOptions aOptions)
        {
            return iModule.CreateDropdown(iTabHandler, aOptions);
        }

        /// <summary>Create a ohJ scroller controller.</summary>
        /// <param name="aOptions">The options to be used to initialize the scroller.</param>
        /// <returns>An istance of a J Scroller.</returns>
        public JScroller CreateScroller(JScrollerOptions aOptions)
        {
            return iModule.CreateScroller(iTabHandler, aOptions);
        }

        /// <summary>Create a ohJ PageNavigator control.</summary>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the page navigator.</param>
        /// <returns>An instance of a J PageNavigator control</returns>
        public JPageNavigator CreatePageNavigator(JPageNavigatorOptions aOptions)
        {
            return iModule.CreatePageNavigator(iTabHandler, aOptions);
        }

        /// <summary>Create a ohj Border Layout control.</summary>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the border layout.</param>
        /// <returns>An instance of a J BorderLayout control</returns>
        public JBorderLayout CreateBorderLayout(JBorderLayoutOptions aOptions)
        {
            // Passes itself along so the layout can create child controls in the same tab.
            return iModule.CreateBorderLayout(iTabHandler, this, aOptions);
        }

        /// <summary>Create a ohj Column Layout control.</summary>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the column layout.</param>
        /// <returns>An instance of a J ColumnLayout control.</returns>
        public JColumnLayout CreateColumnLayout(JColumnLayoutOptions aOptions)
        {
            return iModule.CreateColumnLayout(iTabHandler, this, aOptions);
        }

        /// <summary>Create a J Carousel control.</summary>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the carousel.</param>
        /// <returns>An instance of a J Carousel control</returns>
        public JCarousel CreateCarousel(JCarouselOptions aOptions)
        {
            return iModule.CreateCarousel(iTabHandler, aOptions);
        }

        /// <summary>Create a simple Html container control just so that something can be disabled, disabling a container will also disable all of its contents</summary>
        /// <returns>An instance of a J Container</returns>
        public JContainer CreateContainer()
        {
            return iModule.CreateContainer(iTabHandler);
        }

        /// <summary>Create a J Hold Button control.</summary>
        /// <param name="aOptions">Various options that can be used to specify the initial appearance and behaviour of the hold button.</param>
        /// <param name="aContents">The contents of the button.</param>
        /// <returns>An instance of a J HoldButton</returns>
        public JHoldButton CreateHoldButton(string aContents, JHoldButtonOptions aOptions)
        {
            // The parameter order here (contents, options) is the reverse of the module's method
            // (options, contents), so the arguments are swapped on the way through.
            return iModule.CreateHoldButton(iTabHandler, aOptions, aContents);
        }

        /// <summary>Create a J slider control</summary>
        /// <param name="aOptions">The options to be used to initialize the slider.</param>
        /// <returns>An instance of a J Slider</returns>
        public JSlider CreateSlider(JSliderOptions aOptions)
        {
            return iModule.CreateSlider(iTabHandler, aOptions);
        }

        /// <summary>Create a J textbox control</summary>
        /// <param name="aOptions">The option to be used to initialize the textbox.</param>
        /// <returns>An instance of a J Textbox</returns>
        public JTextbox CreateTextbox(JTextboxOptions aOptions)
        {
            return iModule.CreateTextbox(iTabHandler, aOptions);
        }

        /// <summary>Create a J label control</summary>
        /// <param name="aText">The text content of the control.</param>
        /// <returns>An instance of a J Label</returns>
        public JLabel CreateLabel(string aText)
        {
            return iModule.CreateLabel(iTabHandler, aText);
        }

        /// <summary>Creates a J link control</summary>
        /// <param name="aUri">The Uri to which the link should refer.</param>
        /// <returns>An instance of a J Link.</returns>
        public JLink CreateLink(string aUri)
        {
            return iModule.CreateLink(iTabHandler, aUri);
        }

        /// <summary>Create a J DataList control</summary>
        /// <param name="aOptions">Options to be used to initialize the Data List.</param>
        /// <returns>An instance of a J DataList.</returns>
        public JDataList CreateDataList(JDataListOptions aOptions)
        {
            return iModule.CreateDataList(iTabHandler, aOptions);
        }
    }
}
