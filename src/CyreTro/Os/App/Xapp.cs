using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A file or redirect served to the browser. A MimeType of "redirect/uri" makes Bytes the
    /// ASCII location to redirect to.
    /// </summary>
    public interface IXappResource
    {
        string MimeType { get; }
        byte[] Bytes { get; }
    }

    /// <summary>
    /// Registers and unregisters the web pages of apps.
    /// </summary>
    public interface IXappManager
    {
        void AddXapp(string aId, IXappRaw aXapp);
        void AddXapp(string aId, IXappForms aXapp, string aStyleSheet, IXappFormsModule[] aModules);
        void RemoveXapp(string aId);
    }

    /// <summary>
    /// An app whose page is built from server-side controls, one tab per browser page.
    /// </summary>
    public interface IXappForms : IApp
    {
        bool RequiresUser { get; }
        IXappResource GetResource(IEnumerable<string> aPath, string aQuery);
        IXappFormsTab CreateTab(IXappFormsTabHandler aHandler);
    }

    public interface IXappFormsTab : IDisposable
    {
    }

    public interface IXappTabHandler
    {
        IWatchableThread WatchableThread { get; }
    }

    /// <summary>
    /// One browser tab of an app: its query attributes, its script channel and the factories of
    /// the core controls.
    /// </summary>
    public interface IXappFormsTabHandler : IXappTabHandler
    {
        IAttributes Attributes { get; }
        void Eval(string aJavascript);
        void SetRoot(IBasicControl aControl);
        IContainerControl CreateContainer();
        IContainerControl CreateListItem();
        ILabelControl CreateLabel(string aText);
        IButtonControl CreateButton(string aText);
        ILinkControl CreateLink(string aUri);
        IImageControl CreateImage(string aUri);
        ITextboxControl CreateTextbox();
    }

    /// <summary>
    /// Collects the style sheets and scripts a module adds to the page, in call order.
    /// </summary>
    public interface IXappFormsHtmlHandler
    {
        void AddStyleSheet(string aPath);
        void AddBodyScript(string aPath);
    }

    public interface IXappFormsModule
    {
        string Id { get; }
        IXappResource GetResource(IEnumerable<string> aPath, string aQuery);
        void Initialise(IXappFormsHtmlHandler aHandler);
    }

    /// <summary>
    /// Base of the page modules: an id naming the module's folder in page URLs, its files, and
    /// the controls it creates in a tab.
    /// </summary>
    public abstract class Module : IXappFormsModule
    {
        private readonly string iId;

        protected Module(string aId)
        {
            iId = aId;
        }

        public string Id { get { return iId; } }

        public abstract IXappResource GetResource(IEnumerable<string> aPath, string aQuery);

        protected abstract void Initialise(IXappFormsHtmlHandler aHandler);

        void IXappFormsModule.Initialise(IXappFormsHtmlHandler aHandler)
        {
            Initialise(aHandler);
        }

        /// <summary>
        /// A new control, with a new id, in the given tab.
        /// </summary>
        protected IModuleControl CreateControl(IXappFormsTabHandler aTabHandler)
        {
            return ((XappTab)aTabHandler).CreateModuleControl();
        }
    }

    public class Resource : IXappResource
    {
        private readonly string iMimeType;
        private readonly byte[] iBytes;

        public Resource(string aMimeType, byte[] aBytes)
        {
            iMimeType = aMimeType;
            iBytes = aBytes;
        }

        public string MimeType { get { return iMimeType; } }

        public byte[] Bytes { get { return iBytes; } }
    }

    /// <summary>
    /// Serves the files under aRoot/aSubFolder. Only files whose extension is in the content type
    /// map are served; a missing file or a ".." segment gives null.
    /// </summary>
    public class ResourceFolder
    {
        private readonly string iFolder;
        private readonly IDictionary<string, string> iContentTypes;

        public ResourceFolder(string aSubFolder, IDictionary<string, string> aContentTypes, string aRoot)
        {
            iFolder = Path.Combine(aRoot, aSubFolder);
            iContentTypes = aContentTypes;
        }

        public IXappResource GetResource(IEnumerable<string> aPath, string aQuery)
        {
            string[] path = aPath.ToArray();

            if (path.Length == 0 || path.Any(s => s == ".." || s == "." || s.Length == 0 || s.Contains('/') || s.Contains('\\'))) {
                return null;
            }

            string type;

            if (!iContentTypes.TryGetValue(Path.GetExtension(path[path.Length - 1]).ToLowerInvariant(), out type)) {
                return null;
            }

            string file = Path.Combine(iFolder, Path.Combine(path));

            if (!File.Exists(file)) {
                return null;
            }

            return new Resource(type, File.ReadAllBytes(file));
        }
    }
}
