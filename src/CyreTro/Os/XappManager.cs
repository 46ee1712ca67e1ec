/*
 * Serves every /os request: "res" returns an app's page or files, and "tab" drives one browser tab
 * through open, rx, tx and close. Registered apps and open tabs sit in two dictionaries guarded by
 * iLock, since requests arrive from the web server's threads. Work on app objects, such as
 * creating a tab, dispatching its events and disposing it, goes through the watchable thread. A
 * tab not polled for kTabTimeoutMs is closed the next time any tab is opened or looked up.
 * XappForms builds each app's HTML page once, when the app is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

using CyreTro.Http;
using CyreTro.Org;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    /// <summary>
    /// Serves the registered apps' pages under /os: files under /os/res/{app}/, and per browser
    /// tab (/os/tab/...) the tab's opening, its queued scripts by long poll, its events and its
    /// closing. Tabs are created, get their events and are disposed on the watchable thread.
    /// </summary>
    internal class XappManager : IXappManager
    {
        /// <summary>
        /// The only file name answered with the generated page rather than with a module or app
        /// file.
        /// </summary>
        private const string kPage = "index.html";
        /// <summary>
        /// One minute: a tab whose LastReceive is older than this is closed by CloseStale.
        /// </summary>
        private const int kTabTimeoutMs = 60000;

        private readonly IWatchableThread iWatchableThread;
        private readonly CoreModule iCoreModule;
        private readonly object iLock;
        private readonly Dictionary<string, XappForms> iXapps;
        private readonly Dictionary<string, XappTab> iTabs;
        /// <summary>
        /// Incremented under iLock before use, so the first tab is "1" and ids are unique across
        /// all apps of this manager.
        /// </summary>
        private uint iNextTab;

        public XappManager(IWatchableThread aWatchableThread, string aAppRoot)
        {
            iWatchableThread = aWatchableThread;
            iCoreModule = new CoreModule(aAppRoot);
            iLock = new object();
            iXapps = new Dictionary<string, XappForms>();
            iTabs = new Dictionary<string, XappTab>();
        }

        /// <summary>
        /// No app here registers a raw xapp, so none is served.
        /// </summary>
        public void AddXapp(string aId, IXappRaw aXapp)
        {
        }

        public void AddXapp(string aId, IXappForms aXapp, string aStyleSheet, IXappFormsModule[] aModules)
        {
            // The page is built here, outside the lock, so module Initialise calls never run while
            // iLock is held.
            XappForms xapp = new XappForms(aId, aXapp, iCoreModule, aStyleSheet, aModules);

            lock (iLock) {
                // Dictionary.Add throws on an id already present, so an id can be registered only
                // once until RemoveXapp.
                iXapps.Add(aId, xapp);
            }
        }

        /// <summary>
        /// The app's open tabs are disposed first, on the watchable thread.
        /// </summary>
        public void RemoveXapp(string aId)
        {
            List<XappTab> tabs;

            lock (iLock) {
                iXapps.Remove(aId);
                // ToList copies the matching tabs before they are removed, since a dictionary
                // cannot be changed while it is enumerated.
                tabs = iTabs.Values.Where(t => t.AppId == aId).ToList();

                foreach (XappTab tab in tabs) {
                    iTabs.Remove(tab.Id);
                }
            }

            // The tabs are already out of iTabs, so no new request can reach them while they are
            // disposed here, outside the lock.
            iWatchableThread.Execute(() => {
                foreach (XappTab tab in tabs) {
                    tab.Dispose();
                }
            });
        }

        /// <summary>
        /// Handles a request whose "os" segment has been popped.
        /// </summary>
        public async Task Handle(IHttpEnvironment aEnvironment)
        {
            string kind = aEnvironment.Pop;

            if (kind == "res") {
                HandleResource(aEnvironment);
            }
            else if (kind == "tab") {
                await HandleTab(aEnvironment);
            }
            else {
                aEnvironment.FlushSendNotFound();
            }
        }

        private void HandleResource(IHttpEnvironment aEnvironment)
        {
            XappForms xapp = FindXapp(aEnvironment.Pop);

            if (xapp == null) {
                aEnvironment.FlushSendNotFound();
                return;
            }

            // Empty segments are dropped, so "/os/res/a/" and "/os/res/a" both give an empty path,
            // and "/os/res/a//index.html" gives ["index.html"].
            List<string> path = aEnvironment.Remainder.Where(s => s.Length > 0).ToList();
            IXappResource resource;

            if (path.Count == 0) {
                resource = new ResourceRedirectApp(xapp.Id);
            }
            else if (path.Count == 1 && path[0] == kPage) {
                // No user is ever logged in here, so an app that needs one goes to the login page.
                resource = xapp.Xapp.RequiresUser ? (IXappResource)new ResourceRedirectLogin(xapp.Id) : new Resource("text/html", xapp.Page);
            }
            else {
                // Any other path, such as ["m", "x.css"], goes to a module or the app itself.
                resource = xapp.GetResource(path, aEnvironment.Query);
            }

            if (resource == null) {
                aEnvironment.FlushSendNotFound();
            }
            else if (resource.MimeType == "redirect/uri") {
                aEnvironment.StatusCode = 302;
                aEnvironment.ReasonPhrase = "Found";
                // A redirect's bytes are its ASCII location, sent as the Location header with an
                // empty body.
                aEnvironment.ResponseHeaders["Location"] = new string[] { Encoding.ASCII.GetString(resource.Bytes) };
                aEnvironment.FlushSend(new byte[0], "text/plain");
            }
            else {
                aEnvironment.FlushSend(resource.Bytes, resource.MimeType);
            }
        }

        private async Task HandleTab(IHttpEnvironment aEnvironment)
        {
            // URLs have the form /os/tab/{id}/{action}; for "open" the id is the app's, for every
            // other action it is the tab's.
            string id = aEnvironment.Pop;
            string action = aEnvironment.Pop;

            if (action == "open") {
                XappForms xapp = FindXapp(id);

                if (xapp == null) {
                    aEnvironment.FlushSendNotFound();
                    return;
                }

                // The whole request body is taken as the tab's query string.
                XappTab tab = Open(xapp, ReadBody(aEnvironment));
                // Doubled braces are literal braces in the format, so tab "3" gives {"tab":"3"}.
                aEnvironment.FlushSendJson("{{\"tab\":\"{0}\"}}", tab.Id);
                return;
            }

            // FindTab closes stale tabs first, so a tab past its timeout answers with not found.
            XappTab found = FindTab(id);

            if (found == null) {
                aEnvironment.FlushSendNotFound();
            }
            else if (action == "rx") {
                uint seq;
                // A missing or non-numeric seq leaves seq at 0.
                uint.TryParse(new Query(aEnvironment.Query)["seq"], out seq);
                // Awaited, so the long poll holds the request open without blocking a thread.
                string reply = await found.Receive(seq);
                aEnvironment.FlushSendJson(reply);
            }
            else if (action == "tx") {
                // The body is a JSON array such as [{"id":"5","e":"click","p":[["x","1"]]}], each
                // "p" entry being a name and value pair.
                TxEvent[] events = (TxEvent[])new DataContractJsonSerializer(typeof(TxEvent[])).ReadObject(aEnvironment.RequestBody);

                foreach (TxEvent e in events) {
                    Dictionary<string, string> properties = new Dictionary<string, string>();

                    foreach (string[] pair in e.Properties) {
                        // A later pair with the same name overwrites the earlier one.
                        properties[pair[0]] = pair[1];
                    }

                    // Schedule does not wait, so the response goes back before the events are
                    // handled; each closure captures its own event and dictionary.
                    iWatchableThread.Schedule(() => found.Dispatch(e.Id, e.Event, properties));
                }

                // 204 with an empty body: tx returns nothing to the page.
                aEnvironment.StatusCode = 204;
                aEnvironment.ReasonPhrase = "No Content";
                aEnvironment.FlushSend(new byte[0], "text/plain");
            }
            else if (action == "close") {
                // Close does nothing if the tab was already removed by CloseStale or RemoveXapp.
                Close(found);
                aEnvironment.FlushSendJson("{}");
            }
            else {
                aEnvironment.FlushSendNotFound();
            }
        }

        private static string ReadBody(IHttpEnvironment aEnvironment)
        {
            // Disposing the reader also disposes the request body stream.
            using (StreamReader reader = new StreamReader(aEnvironment.RequestBody, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        private XappForms FindXapp(string aId)
        {
            XappForms xapp = null;

            lock (iLock) {
                // A missing segment gives a null id, which would throw as a dictionary key, so it
                // is answered with null instead.
                if (aId != null) {
                    iXapps.TryGetValue(aId, out xapp);
                }
            }

            return xapp;
        }

        /// <summary>
        /// Also closes the tabs whose page has stopped polling.
        /// </summary>
        private XappTab FindTab(string aId)
        {
            XappTab tab = null;
            CloseStale();

            lock (iLock) {
                if (aId != null) {
                    iTabs.TryGetValue(aId, out tab);
                }
            }

            return tab;
        }

        private void CloseStale()
        {
            List<XappTab> stale;

            lock (iLock) {
                // The stale tabs are collected under the lock, and Close runs after it is
                // released, so the lock is never held while waiting on the watchable thread.
                stale = iTabs.Values.Where(t => (DateTime.UtcNow - t.LastReceive).TotalMilliseconds > kTabTimeoutMs).ToList();
            }

            foreach (XappTab tab in stale) {
                Close(tab);
            }
        }

        private XappTab Open(XappForms aXapp, string aQuery)
        {
            XappTab tab;
            CloseStale();

            lock (iLock) {
                // The tab is registered before the app creates its content, so it is passed to
                // CreateTab as its own handler.
                tab = new XappTab((++iNextTab).ToString(), aXapp.Id, iWatchableThread, new Query(aQuery), iCoreModule);
                iTabs.Add(tab.Id, tab);
            }

            // Execute waits for CreateTab and Open to finish, so the reply carrying the tab id is
            // sent only once the tab is open.
            iWatchableThread.Execute(() => tab.Open(aXapp.Xapp.CreateTab(tab)));
            return tab;
        }

        private void Close(XappTab aTab)
        {
            lock (iLock) {
                // A false result means another path already closed the tab, and returning here
                // keeps it from being disposed twice.
                if (!iTabs.Remove(aTab.Id)) {
                    return;
                }
            }

            iWatchableThread.Execute(() => aTab.Dispose());
        }

        /// <summary>
        /// One event from the page, read from the tx body: the control id, the event name and its
        /// properties.
        /// </summary>
        [DataContract]
        private class TxEvent
        {
            [DataMember(Name = "id")]
            public string Id;

            [DataMember(Name = "e")]
            public string Event;

            [DataMember(Name = "p")]
            public string[][] Properties;
        }
    }

    /// <summary>
    /// A registered forms app and its page, built once: every module's style sheets in the head,
    /// the app's own sheet last; jQuery, then every module's scripts at the end of the body.
    /// </summary>
    internal class XappForms : IXappFormsHtmlHandler
    {
        private readonly string iId;
        private readonly IXappForms iXapp;
        private readonly List<IXappFormsModule> iModules;
        private readonly StringBuilder iHead;
        private readonly StringBuilder iBody;
        private readonly byte[] iPage;
        private string iModuleId;

        public XappForms(string aId, IXappForms aXapp, CoreModule aCoreModule, string aStyleSheet, IXappFormsModule[] aModules)
        {
            iId = aId;
            iXapp = aXapp;
            iModules = new List<IXappFormsModule>();
            // The core module comes first, so its sheets and scripts precede those of every other
            // module.
            iModules.Add(aCoreModule);
            iModules.AddRange(aModules);
            iHead = new StringBuilder();
            iBody = new StringBuilder();
            // Written before any module's Initialise, so jQuery loads ahead of every module
            // script.
            iBody.AppendFormat("<script src=\"{0}/jquery.js\"></script>\n", aCoreModule.Id);

            foreach (IXappFormsModule module in iModules) {
                // Set before each Initialise, so that module's AddStyleSheet and AddBodyScript
                // calls are prefixed with its id; for id "m", AddBodyScript("a.js") writes
                // src="m/a.js".
                iModuleId = module.Id;
                module.Initialise(this);
            }

            // A null module id leaves the app's sheet path unprefixed, and adding it last puts its
            // rules after those of every module.
            AddStyleSheet(aStyleSheet, null);

            string page = string.Format(
                "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{0}</title>\n{1}</head>\n<body><div id=\"0\" style=\"display:none\"></div>\n{2}<script>xappforms.open('{0}');</script>\n</body></html>\n",
                aId, iHead, iBody);
            iPage = Encoding.UTF8.GetBytes(page);
        }

        public string Id { get { return iId; } }

        public IXappForms Xapp { get { return iXapp; } }

        public byte[] Page { get { return iPage; } }

        /// <summary>
        /// A module's file when the path starts with its id, else the app's own.
        /// </summary>
        public IXappResource GetResource(List<string> aPath, string aQuery)
        {
            // HandleResource passes only non-empty paths here, so aPath[0] always exists.
            IXappFormsModule module = iModules.FirstOrDefault(m => m.Id == aPath[0]);

            if (module != null) {
                // A bare module id such as ["m"] names no file and gives null, which becomes not
                // found.
                return aPath.Count > 1 ? module.GetResource(aPath.Skip(1), aQuery) : null;
            }

            return iXapp.GetResource(aPath, aQuery);
        }

        private void AddStyleSheet(string aPath, string aModuleId)
        {
            // The hrefs are relative, so they resolve against /os/res/{app}/, where the page is
            // served.
            iHead.AppendFormat("<link rel=\"stylesheet\" href=\"{0}\">\n", aModuleId == null ? aPath : aModuleId + "/" + aPath);
        }

        public void AddStyleSheet(string aPath)
        {
            AddStyleSheet(aPath, iModuleId);
        }

        public void AddBodyScript(string aPath)
        {
            iBody.AppendFormat("<script src=\"{0}/{1}\"></script>\n", iModuleId, aPath);
        }
    }
}
