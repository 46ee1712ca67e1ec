/*
 * Hosts the app. The constructor registers it with the host, builds and starts the engine, and
 * sets up a folder that serves static web files, while CreateTab builds one main tab per tab
 * handler. Order matters in the constructor: the ohJ module must exist before RegisterXapp, whose
 * returned URL the engine needs. The engine also needs a function that runs actions under a lock,
 * taken from the host or made locally. The first tab creates the preferences controller, which
 * later tabs reuse; Dispose releases it, if it was made, and then the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Globalization;

using CyreTro.Os.App;
using CyreTro.MediaServer.Server;
using CyreTro.Org;
using Peldevio.Core;

using DiagnosticsDebug = System.Diagnostics.Debug;

[assembly: AssemblyVersion("0.0.0.0")]

namespace peldevio.co.uk
{   
    class SongboxXapp : IXappForms, IDisposable
    {
        private readonly IAppHandler iContext;
        private readonly Engine iEngine;
        private readonly ResourceFolder iResourceFolder;
        private readonly ohJModule iohJModule;
        private ohJModuleTabHandler iohJModuleTabHandler;
        private ControllerPreferences iControllerPreferences;
        private IHelper iHelper;
        private IMediatorAutoUpdate iMediatorAutoUpdate;

        private string iGitUri;
        private string iCompany;
        private string iCompanyUri;
        private string iProductUri;
        private string iAppPath;
        private string iIconPath;
        private string iTitle;
        private string iSubtitle;
        private string iDescription;
        private string iHelpLink;
        private string iProductName;
        private Version iVersion;

        private object iGdiLock;

        internal SongboxXapp(IAppHandler aContext, IHelper aHelper, IMediatorAutoUpdate aMediatorAutoUpdate,
            string aGitUri, string aCompany, string aCompanyUri, string aProductUri, string aAppPath,
            string aIconPath, string aTitle, string aSubtitle, string aDescription, string aHelpLink, string aProductName, Version aVersion,
            string aDefaultItunesLocation)
        {
            iGdiLock = new object();

            iContext = aContext;
            iHelper = aHelper;
            iMediatorAutoUpdate = aMediatorAutoUpdate;

            iGitUri = aGitUri;
            iCompany = aCompany;
            iCompanyUri = aCompanyUri;
            iProductUri = aProductUri;
            iAppPath = aAppPath;
            iIconPath = aIconPath;
            iTitle = aTitle;
            iSubtitle = aSubtitle;
            iDescription = aDescription;
            iHelpLink = aHelpLink;
            iProductName = aProductName;
            iVersion = aVersion;

            iohJModule = new ohJModule("cyretro.org.j", aContext.AppRoot);

            // RegisterXapp returns the page's URL, which is passed on to the engine as its presentation URL.
            String presentationUrl = aContext.RegisterXapp(this, "css/main.css", iohJModule);

            IHostServices hostServices = aContext.HostServices;
            Action<Action> gdi;

            // A host-supplied "gdilock" service is used when present; the cast throws
            // InvalidCastException if that service is not an Action<Action>.
            if (hostServices != null && hostServices.Contains("gdilock"))
            {
                gdi = (Action<Action>)hostServices["gdilock"];
            }
            else
            {
                // The fallback lock is private to this instance, so it serialises only the actions
                // this engine passes in.
                object monitor = new object();
                gdi = action =>
                {
                    lock (monitor)
                    {
                        action();
                    }
                };
            }

            iEngine = new Engine(aContext.WatchableThread, gdi, iGitUri, iCompany, iCompanyUri,
                                iTitle, iProductUri, presentationUrl, iContext.DataRoot,
                                Path.Combine(iAppPath, "cyretro.org.mediaserver"),
                                iIconPath, aDefaultItunesLocation);

            // Uses the culture of the thread that runs this constructor.
            iEngine.SetSortCulture(CultureInfo.CurrentCulture);

            iEngine.Start();

            // Maps file extensions to the content types that ResourceFolder serves them with, from
            // the http folder under AppRoot.
            var contentTypes = new Dictionary<String, String>();
            contentTypes.Add(".css", "text/css");
            contentTypes.Add(".png", "image/png");
            contentTypes.Add(".gif", "image/gif");
            contentTypes.Add(".js", "text/javascript");
            contentTypes.Add(".woff", "application/x-font-woff");
            contentTypes.Add(".eot", "application/vnd.ms-fontobject");
            contentTypes.Add(".ttf", "application/x-font-truetype");

            iResourceFolder = new ResourceFolder("http", contentTypes, aContext.AppRoot);
        }

        public Boolean RequiresUser
        {
            get { return false; }
        }

        /// <summary>
        /// Every resource request goes to the static folder.
        /// </summary>
        public IXappResource GetResource(IEnumerable<String> aPath, String aQuery)
        {
            return iResourceFolder.GetResource(aPath, aQuery);
        }

        public IXappFormsTab CreateTab(IXappFormsTabHandler aHandler)
        {
            // Built once, on the first tab; its WatchablePreferences use that first handler's
            // watchable thread, and later tabs share them.
            if (iControllerPreferences == null)
            {
                iControllerPreferences = new ControllerPreferences(
                    iHelper,
                    new ControllerSubnets(iEngine),
                    new WatchablePreferences(aHandler.WatchableThread),
                    iMediatorAutoUpdate,
                    iEngine);
            }
            // Replaced on each call, so the field holds only the latest tab's ohJ handler.
            iohJModuleTabHandler = iohJModule.CreateTabHandler(aHandler);
            return new MainTab(
                new TabHandlers(aHandler, iohJModuleTabHandler),
                iEngine,
                iControllerPreferences.WatchablePreferences,
                iHelper,
                iTitle, iSubtitle, iDescription, iHelpLink, iProductName, iVersion);
        }

        public void Dispose()
        {
            // Null when no tab was ever created.
            if (iControllerPreferences != null)
            {
                iControllerPreferences.Dispose();
            }
            // The engine goes last, after the preferences that were built on it.
            iEngine.Dispose();
        }
    }

    /// <summary>
    /// Pairs a tab's forms handler with its ohJ handler, so views such as ErrorDialog can reach
    /// both.
    /// </summary>
    internal class TabHandlers
    {
        private readonly IXappFormsTabHandler iHandler;
        private readonly ohJModuleTabHandler iHandlerOhJ;

        public TabHandlers(IXappFormsTabHandler aHandler, ohJModuleTabHandler aHandlerOhJ)
        {
            iHandler = aHandler;
            iHandlerOhJ = aHandlerOhJ;
        }

        public IXappFormsTabHandler Handler
        {
            get { return iHandler; }
        }

        public ohJModuleTabHandler HandlerOhJ
        {
            get { return iHandlerOhJ; }
        }
    }

}
