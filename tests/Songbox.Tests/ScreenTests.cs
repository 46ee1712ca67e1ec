/*
 * Drives the app's screens through the framework's page protocol, as a browser tab would.
 * ScreenHost is a class fixture shared by every test in ScreenTests. It builds a temporary root
 * with an icon, folders, a bare git clone holding one media-app stylesheet, and settings files
 * that put each engine server on a free port. It then opens a Framework with ScreenAppFactory
 * installed. The factory builds the app through a non-public constructor found by reflection and
 * gives the engine and mediator back to the host. PageTab opens a tab, polls its rx endpoint to
 * collect scripts, finds control ids by regex and posts events to tx. Tests act through PageTab,
 * then poll the Engine until the change lands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using CyreTro.MediaServer.Server;
using CyreTro.Os;
using CyreTro.Os.App;
using Peldevio.Core;
using peldevio.co.uk;
using Xunit;

namespace Songbox.Tests
{
    /// <summary>
    /// Makes the program's app (SongboxXapp, through the constructor Songbox.Create calls) with this folder's
    /// paths; the program's own Songbox factory takes them from the entry assembly, here the test host.
    /// </summary>
    public class ScreenAppFactory : IAppFactory
    {
        private readonly ScreenHost iHost;

        public ScreenAppFactory(ScreenHost aHost)
        {
            iHost = aHost;
        }

        public IAppVersion Version { get { return new AppVersion(1, 0, 0); } }
        public string Name { get { return "Songbox"; } }
        public string Description { get { return "Songbox"; } }
        public string Icon { get { return "icon.png"; } }

        /// <summary>
        /// Takes the first non-public instance constructor of SongboxXapp. The argument list must
        /// match its parameters in order and type, because Invoke checks them only at run time.
        /// Each call to Create replaces the host's Mediator.
        /// </summary>
        public IApp Create(IAppHandler aHandler)
        {
            ConstructorInfo ctor = typeof(MediatorAutoUpdate).Assembly.GetType("peldevio.co.uk.SongboxXapp").GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0];
            iHost.Mediator = new MediatorAutoUpdate(iHost.Helper, true, () => { });
            IApp app = (IApp)ctor.Invoke(new object[] { aHandler, iHost.Helper, iHost.Mediator,
                "file://" + iHost.Root + "/apps.git", "Peldevio", "http://localhost/", "http://localhost/", Path.Combine(iHost.Root, "App"),
                Path.Combine(iHost.Root, "App", "icon.png"), "Screens " + Guid.NewGuid().ToString("N"), "Manage your music", "Description",
                ScreenHost.kHelpLink, "Songbox", new Version(1, 2, 3), Path.Combine(iHost.Root, "iTunes", "iTunes Music Library.xml") });
            // Reads the app's private field iEngine so tests can reach the engine; a renamed field
            // would make GetField return null and this line throw.
            iHost.Engine = (Engine)app.GetType().GetField("iEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            return app;
        }
    }

    /// <summary>
    /// The app in a Framework over a temporary data root, its engine on free ports, with a local media-app
    /// repository holding one app and an iTunes library file.
    /// </summary>
    public sealed class ScreenHost : IDisposable, ISystemInfo
    {
        /// <summary>
        /// Passed to the app's constructor; the first test looks for a link to it that opens in a
        /// new window.
        /// </summary>
        public const string kHelpLink = "http://localhost/help";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "screens-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The Framework's handler adds to this list under a lock. Because the fixture is shared,
        /// an error left by one test fails the Dispose of every later test.
        /// </summary>
        public readonly List<Exception> Errors = new List<Exception>();
        public readonly Helper Helper;
        public readonly Framework Framework;
        public readonly string AppId;
        public Engine Engine;
        public MediatorAutoUpdate Mediator;

        public ScreenHost()
        {
            Directory.CreateDirectory(Path.Combine(Root, "App"));
            File.WriteAllBytes(Path.Combine(Root, "App", "icon.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            Directory.CreateDirectory(Path.Combine(Root, "Music"));
            Directory.CreateDirectory(Path.Combine(Root, "Other"));
            // An empty library file, with a Tracks dict and nothing in it, for the chooser tests
            // to pick.
            File.WriteAllText(Path.Combine(Root, "Other", "library.xml"), "<?xml version='1.0'?><plist version='1.0'><dict><key>Tracks</key><dict/></dict></plist>");
            Directory.CreateDirectory(Path.Combine(Root, "src"));
            // The stylesheet's container template reads this file through document(), so the media
            // app gets one item named One. Its plugin template supplies the name Test Radio, a
            // link, enabled set to true, and a container pointing at this file.
            File.WriteAllText(Path.Combine(Root, "feed.xml"), "<stations title='Test Stations'><station name='One' url='http://127.0.0.1:8000/one.mp3'/></stations>");
            File.WriteAllText(Path.Combine(Root, "src", "testradio.xsl"), "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
                + "<xsl:template match='/plugin'><plugin><name>Test Radio</name><period>0</period><description>d</description><link>http://127.0.0.1/</link>"
                + "<artwork>file:///nonexistent/logo.png</artwork><enabled>true</enabled><container>file://" + Root + "/feed.xml</container></plugin></xsl:template>"
                + "<xsl:template match='/container'><xsl:variable name='doc' select='document(string(.))'/><container name='{$doc/stations/@title}'>"
                + "<xsl:for-each select='$doc/stations/station'><item><metadatum tag='a.title'><xsl:value-of select='@name'/></metadatum></item></xsl:for-each>"
                + "</container></xsl:template></xsl:stylesheet>");
            // git runs in src, so "../apps.git" is the bare clone at Root/apps.git, which the
            // factory passes as a file URL. The inline -c settings let the commit run without any
            // global git identity.
            Git("init -q -b master .");
            Git("add testradio.xsl");
            Git("-c user.name=t -c user.email=t@example.invalid commit -qm add");
            Git("clone -q --bare . ../apps.git");

            // The lower-cased full name of the factory type; the server settings go under
            // Data/<AppId>.
            AppId = typeof(ScreenAppFactory).FullName.ToLowerInvariant();
            foreach (string server in new[] { "Http", "Query", "Browse", "Shell" })
            {
                Directory.CreateDirectory(Path.Combine(Root, "Data", AppId, server));
                // FreePort releases each port before the engine starts, so each settings file
                // names a port that was free a moment ago.
                File.WriteAllText(Path.Combine(Root, "Data", AppId, server, "settings"), "port=" + FreePort());
            }

            // The host itself is the ISystemInfo, so both the data and log paths point at Root.
            Helper = new Helper(new string[0], new Peldevio.Core.AssemblyInfo(typeof(ScreenHost).Assembly), this, new Peldevio.AppSupport.NetworkInfo(), new InvokerNonMainThread());
            Framework = new Framework(Root, Root, new Handler(e => { lock (Errors) Errors.Add(e); }));
            Framework.InstallFactory(new ScreenAppFactory(this));
            // The factory is installed before Open.
            Framework.Open();
        }

        public DirectoryInfo DataPath { get { return new DirectoryInfo(Root); } }
        public DirectoryInfo LogPath { get { return new DirectoryInfo(Root); } }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Git(string aArguments)
        {
            // UseShellExecute false runs git directly, in the working directory given.
            var info = new ProcessStartInfo("git", aArguments) { WorkingDirectory = Path.Combine(Root, "src"), UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            // The Framework is disposed before its Root folder is deleted.
            Framework.Dispose();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// One browser tab over the page protocol: the scripts the page would run, read as text, and events sent
    /// as the page sends them.
    /// </summary>
    internal sealed class PageTab : IDisposable
    {
        private readonly WebClient iClient = new WebClient();
        /// <summary>
        /// Every tab talks to the framework's fixed HTTP port.
        /// </summary>
        private readonly string iOs = "http://127.0.0.1:" + Framework.kHttpPort + "/os/";
        private readonly string iTab;
        /// <summary>
        /// iScripts is all script text received so far, already unescaped; Mark and the aFrom
        /// offsets index into it. iSeq is the sequence number sent with the next rx request.
        /// </summary>
        private string iScripts = string.Empty;
        private string iSeq = "0";

        public PageTab(string aAppId)
        {
            // The open reply carries the tab's number as "tab":"<digits>"; later rx, tx and close
            // requests use it.
            iTab = Regex.Match(iClient.UploadString(iOs + "tab/" + aAppId + "/open", ""), "\"tab\":\"(\\d+)\"").Groups[1].Value;
        }

        /// <summary>
        /// Where the scripts received so far end: WaitFor from here looks only at later ones.
        /// </summary>
        public int Mark { get { return iScripts.Length; } }

        /// <summary>
        /// The last match of the pattern in the scripts after aFrom, receiving more until there is one.
        /// </summary>
        public Match WaitFor(string aPattern, int aFrom = 0)
        {
            // Searches only from aFrom on and returns the last match, so a control drawn again
            // resolves to its latest id. With no match it fetches more scripts. The 20 s limit is
            // checked before each fetch, not during one.
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                MatchCollection matches = Regex.Matches(iScripts.Substring(aFrom), aPattern);
                if (matches.Count > 0)
                {
                    return matches[matches.Count - 1];
                }
                Assert.True(watch.ElapsedMilliseconds < 20000, "no " + aPattern);
                string reply = iClient.DownloadString(iOs + "tab/" + iTab + "/rx?seq=" + iSeq);
                // The sequence number from each reply goes with the next request, so each rx asks
                // only for scripts after those already held.
                iSeq = Regex.Match(reply, "\"seq\":(\\d+)").Groups[1].Value;
                // Unescaping twice lets the patterns match the script text itself rather than its
                // escaped form inside the reply.
                iScripts += Regex.Unescape(Regex.Unescape(reply));
            }
        }

        /// <summary>
        /// The first control after control aAfter whose script matches (group 1 is the id).
        /// </summary>
        public string IdAfter(string aAfter, string aPattern)
        {
            WaitFor(aPattern);
            // Unlike WaitFor, this scans all scripts and picks the smallest matching id above
            // aAfter. If a label is 40 and switches are 12, 43 and 57, it returns 43: the first
            // such control after that label. If no match lies above aAfter, Min throws.
            return Regex.Matches(iScripts, aPattern).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Where(i => i > int.Parse(aAfter)).Min().ToString();
        }

        public string Label(string aText, int aFrom = 0)
        {
            // The text is regex-escaped, so labels holding dots or brackets match literally.
            return WaitFor("\\$\\('#(\\d+)'\\)\\.text\\(\"" + Regex.Escape(aText) + "\"\\)", aFrom).Groups[1].Value;
        }

        public string Classed(string aClass, int aFrom = 0)
        {
            // The class is put into the pattern unescaped.
            return WaitFor("\\$\\('#(\\d+)'\\)\\.addClass\\(\"" + aClass + "\"\\)", aFrom).Groups[1].Value;
        }

        /// <summary>
        /// aPairs alternates name and value. Send("12", "toggle", "value", "true") posts
        /// [{"id":"12","e":"toggle","p":[["value","true"]]}]. An odd count throws at aPairs[i + 1].
        /// </summary>
        public void Send(string aId, string aEvent, params string[] aPairs)
        {
            var pairs = new List<string>();
            for (int i = 0; i < aPairs.Length; i += 2)
            {
                pairs.Add("[\"" + aPairs[i] + "\",\"" + aPairs[i + 1] + "\"]");
            }
            iClient.UploadString(iOs + "tab/" + iTab + "/tx", "[{\"id\":\"" + aId + "\",\"e\":\"" + aEvent + "\",\"p\":[" + string.Join(",", pairs) + "]}]");
        }

        /// <summary>
        /// In an open file-system chooser whose list was filled after aFrom, asks for its rows, as the page
        /// does, and clicks the one named aName; returns where the scripts after the click begin.
        /// </summary>
        public int ClickRow(string aName, int aFrom)
        {
            // The list is either created (ohjvirtuallist) or has its count reset (setItemCount),
            // whichever comes after aFrom.
            string list = WaitFor("\\$\\('#(\\d+)'\\)\\.(ohjvirtuallist\\(|data\\('ohj'\\)\\.setItemCount)", aFrom).Groups[1].Value;
            // Asks for rows 0 to 100000 so that the whole listing is drawn and the wanted row's
            // label appears.
            Send(list, "getdata", "startindex", "0", "endindex", "100000");
            string label = WaitFor("<span id='(\\d+)'>" + Regex.Escape(aName) + "</span>", aFrom).Groups[1].Value;
            string row = WaitFor("xappforms\\.add\\('(\\d+)','" + label + "'\\)", aFrom).Groups[1].Value;
            // The mark is taken before the click, so the next row search only sees the listing
            // drawn after it.
            int mark = Mark;
            Send(row, "click");
            return mark;
        }

        public void Dispose()
        {
            // Closes the tab on the server; scripts already received stay in iScripts.
            iClient.UploadString(iOs + "tab/" + iTab + "/close", "");
        }
    }

    /// <summary>
    /// xUnit runs test classes in the same collection one after another. Every PageTab uses the
    /// framework's one fixed HTTP port.
    /// </summary>
    [Collection("Framework")]
    public class ScreenTests : IClassFixture<ScreenHost>, IDisposable
    {
        /// <summary>
        /// One host is shared by all tests in the class. Tests leave the engine as they found it,
        /// by removing folders they added, because later tests read the same engine.
        /// </summary>
        private readonly ScreenHost iHost;

        public ScreenTests(ScreenHost aHost)
        {
            iHost = aHost;
        }

        /// <summary>
        /// An exception on the watchable thread would end the program.
        /// </summary>
        public void Dispose()
        {
            Assert.Empty(iHost.Errors);
        }

        /// <summary>
        /// Polls every 50 ms and fails after 20 s.
        /// </summary>
        private static void Wait(Func<bool> aCondition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!aCondition())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000);
                System.Threading.Thread.Sleep(50);
            }
        }

        private static void Open(PageTab aTab, string aTile)
        {
            // A tile's disclose button is the first one after its label, and clicking it opens the
            // tile.
            aTab.Send(aTab.IdAfter(aTab.Label(aTile), "\\$\\('#(\\d+)'\\)\\.addClass\\(\"tile-disclosebutton\"\\)"), "click");
        }

        /// <summary>
        /// Clicks the chooser's browse button, then aStart (if any), walks the rows down from there and presses
        /// Open; then closes the dialog as the page does.
        /// </summary>
        private static void Choose(PageTab aTab, string aBrowse, IEnumerable<string> aRows, Action<int> aStart = null, Action aBeforeOpen = null)
        {
            // The mark is taken before the browse click, so the Open button found is the new
            // dialog's, not one from an earlier dialog.
            int mark = aTab.Mark;
            string browse = aTab.WaitFor("id='(\\d+)' data-ohj='ohjbutton'>" + aBrowse + "<").Groups[1].Value;
            aTab.Send(browse, "vclick");
            string open = aTab.WaitFor("id='(\\d+)' data-ohj='ohjbutton'><i class='icon-ok'></i> Open<", mark).Groups[1].Value;
            // Row searches start at the dialog's opening, or just after its first listing when
            // aStart runs. aStart gets the opening mark so it can find the dialog's own parts,
            // such as its breadcrumb.
            int from = mark;
            if (aStart != null)
            {
                aTab.WaitFor("\\.ohjvirtuallist\\(", mark);
                from = aTab.Mark;
                aStart(mark);
            }
            foreach (string row in aRows)
            {
                from = aTab.ClickRow(row, from);
            }
            // Runs after the last row is clicked and before Open is pressed.
            aBeforeOpen?.Invoke();
            aTab.Send(open, "vclick");
            // The dialog is the first one with this class after the browse button; it is closed
            // the way the page closes it.
            aTab.Send(aTab.IdAfter(browse, "\\$\\('#(\\d+)'\\)\\.addClass\\(\"ohjfilesystemchooser-dialog\"\\)"), "close");
        }

        private static IEnumerable<string> RowsTo(string aPath)
        {
            // Splits on '/' only. "/tmp/screens-x/Music" becomes tmp, screens-x and Music, one row
            // click per folder from the root.
            return aPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void MainTileSwitchTurnsItunesOnAndHelpLinkOpensAside()
        {
            using (var tab = new PageTab(iHost.AppId))
            {
                // The help link opens in a new window.
                tab.WaitFor("href='" + ScreenHost.kHelpLink + "' target='_blank'");
                // The switch is sent the opposite of the current value, so the test works whatever
                // state earlier tests left.
                bool on = iHost.Engine.ItunesEnabled.Value;
                tab.Send(tab.IdAfter(tab.Label("iTunes"), "id='(\\d+)' data-ohj='ohjswitch'"), "toggle", "value", on ? "false" : "true");
                Wait(() => iHost.Engine.ItunesEnabled.Value != on);
            }
        }

        [Fact]
        public void LibraryAddsAChosenFolderAndReportsOneThatIsGone()
        {
            string music = Path.Combine(iHost.Root, "Music");
            string gone = Path.Combine(iHost.Root, "Gone");
            Directory.CreateDirectory(gone);
            using (var tab = new PageTab(iHost.AppId))
            {
                Open(tab, "Library");
                Choose(tab, "Add", RowsTo(music));
                Wait(() => iHost.Engine.Folders.Values.Any(f => f.Id == music));
                // The folder's path appears as a label in the Library tile.
                tab.Label(music);

                int mark = tab.Mark;
                // Gone is deleted after its row is clicked but before Open, so the folder no
                // longer exists when it is chosen.
                Choose(tab, "Add", RowsTo(gone), null, () => Directory.Delete(gone));
                tab.WaitFor(">You have chosen an invalid folder.<", mark);
                // Engine calls go through Framework.Execute. Removing the folder leaves the shared
                // engine with none.
                iHost.Framework.Execute(() => iHost.Engine.Remove(music));
                Wait(() => !iHost.Engine.Folders.Values.Any());
            }
        }

        [Fact]
        public void FolderTileRescansAndRemoves()
        {
            string music = Path.Combine(iHost.Root, "Music");
            // Added directly rather than through the page, then waited on until its scan has
            // finished.
            iHost.Framework.Execute(() => iHost.Engine.Add(music, true));
            Wait(() => iHost.Engine.Folders.Values.Any(f => f.Id == music && !f.Value.Scanning));
            using (var tab = new PageTab(iHost.AppId))
            {
                // The refresh button hides while its scan runs; searching after the mark ignores
                // any earlier hide.
                string refresh = tab.Classed("library-refreshbutton");
                int mark = tab.Mark;
                tab.Send(refresh, "click");
                tab.WaitFor("xappforms\\.hide\\('" + refresh + "'", mark);

                tab.Send(tab.Classed("library-folderdelete"), "click");
                Wait(() => !iHost.Engine.Folders.Values.Any());
                // With the last folder gone, the tile shows its "no folders" label.
                tab.WaitFor("xappforms\\.show\\('" + tab.Classed("library-nofolderslabel") + "'", mark);
            }
        }

        [Fact]
        public void VariousArtistsTextGoesToTheEngine()
        {
            using (var tab = new PageTab(iHost.AppId))
            {
                string textbox = tab.IdAfter(tab.Label("Various Artists"), "\\$\\('#(\\d+)'\\)\\.addClass\\(\"tile-textbox\"\\)");
                // ohjtextboxenter carries the box's text as the "value" pair.
                tab.Send(textbox, "ohjtextboxenter", "value", "Compilations");
                Wait(() => iHost.Engine.VariousArtistsText.Value == "Compilations");
            }
        }

        private bool Scanned(string aText)
        {
            // LastScan is null before any scan, so it is treated as empty text.
            return (iHost.Engine.ItunesStatus.Value.LastScan ?? string.Empty).Contains(aText);
        }

        [Fact]
        public void ItunesTakesAChosenLibraryFileThenTheDefaultAndRefreshes()
        {
            string library = Path.Combine(iHost.Root, "Other", "library.xml");
            // Enabling what is already on (as the shell's "it enable" may) must not end the program.
            iHost.Framework.Execute(() => { iHost.Engine.SetItunesEnabled(true); iHost.Engine.SetItunesEnabled(true); });
            using (var tab = new PageTab(iHost.AppId))
            {
                Open(tab, "iTunes");
                // The chooser opens in the default library's folder, which does not exist: the root's crumb leads out.
                Choose(tab, "Browse", RowsTo(library), aMark => tab.Send(tab.Classed("ohjfilesystemchooser-breadcrumb", aMark), "navigate", "index", "0"));
                // After the crumb leads out, the rows walk down from the root to library.xml.
                Wait(() => iHost.Engine.ItunesStatus.Value.Location == library);

                // The default button sets the location back to ItunesDefaultLocation.
                tab.Send(tab.Classed("itunes-defaultbutton"), "click");
                Wait(() => iHost.Engine.ItunesStatus.Value.Location == iHost.Engine.ItunesDefaultLocation);

                // The default file is missing; once it is made (nothing watches its folder), only the refresh button reads it.
                Wait(() => Scanned("Could not find"));
                Directory.CreateDirectory(Path.GetDirectoryName(iHost.Engine.ItunesDefaultLocation));
                File.WriteAllText(iHost.Engine.ItunesDefaultLocation, "<plist><dict><key>Tracks</key><dict/><key>Playlists</key><array/></dict></plist>");
                tab.Send(tab.Classed("itunes-refreshbutton"), "click");
                // An empty Tracks dict and an empty Playlists array give 0 tracks and 0 playlists.
                Wait(() => Scanned(": 0 tracks, 0 playlists"));
            }
        }

        [Fact]
        public void ItunesChooserOpenWhenTheLocationLeavesEveryRootShowsTheFirstRootAndTakesTheFileClickedLast()
        {
            string other = Path.Combine(iHost.Root, "Other");
            string library = Path.Combine(other, "library.xml");
            File.WriteAllText(Path.Combine(other, "second.xml"), "<plist/>");
            // Off, so no scan changes the location's status while the rows are walked.
            iHost.Framework.Execute(() => iHost.Engine.SetItunesEnabled(false));
            using (var tab = new PageTab(iHost.AppId))
            {
                Open(tab, "iTunes");
                // A relative location lies under no root: the open dialog moves to the first root. In the one
                // listing of Other, library.xml, second.xml and library.xml again are clicked.
                Choose(tab, "Browse", RowsTo(library), aMark => iHost.Framework.Execute(() => iHost.Engine.SetItunesLocation("library.xml")), () =>
                {
                    // These searches start from 0, so WaitFor's last match is the newest listing's
                    // row.
                    foreach (string file in new[] { "second.xml", "library.xml" })
                    {
                        string label = tab.WaitFor("<span id='(\\d+)'>" + Regex.Escape(file) + "</span>").Groups[1].Value;
                        tab.Send(tab.WaitFor("xappforms\\.add\\('(\\d+)','" + label + "'\\)").Groups[1].Value, "click");
                    }
                });
                // The chosen file is the one clicked last, not the one first walked to.
                Wait(() => iHost.Engine.ItunesStatus.Value.Location == library);
            }
        }

        [Fact]
        public void LibraryChooserOpensInAMusicFolderWhoseNameHoldsADot()
        {
            string music = Path.Combine(iHost.Root, "Music.2");
            Directory.CreateDirectory(music);
            // The chooser for Add starts in this folder. With no rows to click, Open takes the
            // start folder itself, so Music.2 being added proves the chooser opened there.
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", music);
            try
            {
                using (var tab = new PageTab(iHost.AppId))
                {
                    Open(tab, "Library");
                    Choose(tab, "Add", new string[0]);
                    Wait(() => iHost.Engine.Folders.Values.Any(f => f.Id == music));
                    iHost.Framework.Execute(() => iHost.Engine.Remove(music));
                    Wait(() => !iHost.Engine.Folders.Values.Any());
                }
            }
            finally
            {
                // Cleared in finally so later tests see the variable unset even when this test
                // fails.
                Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", null);
            }
        }

        [Fact]
        public void ModeratorDisposedWhileItsTrailingRunIsQueuedRunsNothing()
        {
            int runs = 0;
            iHost.Framework.Execute(() =>
            {
                // The two Schedule calls and Dispose all happen inside one Execute on the
                // framework thread.
                var moderator = new XappModerator(iHost.Framework, 10);
                moderator.Schedule(() => runs++, true);
                moderator.Schedule(() => runs++, true);
                // The timer fires meanwhile and queues its callback behind this action.
                System.Threading.Thread.Sleep(500);
                moderator.Dispose();
            });
            // An empty Execute queued behind the timer's callback; once it returns, the callback
            // has had its turn.
            iHost.Framework.Execute(() => { });
            // Only one of the two scheduled actions ran, so the trailing run queued before Dispose
            // did nothing.
            Assert.Equal(1, runs);
            Assert.Empty(iHost.Errors);
        }

        private class SubnetStatus : ISubnetStatus
        {
            public string Name { get; set; }
            public bool Active { get; set; }
        }

        [Fact]
        public void NetworkChoiceFollowsTheActiveSubnetAsTheListChanges()
        {
            var current = new List<int>();
            iHost.Framework.Execute(() =>
            {
                var subnets = new ControllerSubnets(iHost.Engine);
                // Each Watchable holds a subnet status with the given name and active flag, owned
                // by the framework.
                Func<string, bool, Watchable<ISubnetStatus>> subnet = (aId, aActive) => new Watchable<ISubnetStatus>(iHost.Framework, aId, new SubnetStatus { Name = aId, Active = aActive });
                var a = subnet("10.0.1.0", false);
                var b = subnet("10.0.2.0", true);
                subnets.OrderedClose();
                // Current is the index of the active subnet in the controller's ordered list, or
                // -1 when the list is closed.
                current.Add(subnets.Current);
                subnets.OrderedAdd(a, 0);
                subnets.OrderedAdd(b, 1);
                subnets.OrderedRemove(a, 0);
                current.Add(subnets.Current);
                subnets.OrderedAdd(a, 0);
                current.Add(subnets.Current);
                subnets.OrderedMove(b, 1, 0);
                current.Add(subnets.Current);
                // The controller is detached from the engine's subnets so later changes do not
                // reach it.
                iHost.Engine.UpnpSubnets.RemoveWatcher(subnets);
            });
            // Closed: none; b after a is removed, after a is put before it, after it is moved first.
            Assert.Equal(new[] { -1, 0, 1, 0 }, current);
        }

        [Fact]
        public void MediaAppTileLinksRefreshesAndSwitchesTheAppOff()
        {
            bool refreshing = false;
            IDisposable watcher = null;
            using (var tab = new PageTab(iHost.AppId))
            {
                string label = tab.Label("Test Radio");
                tab.WaitFor("href='http://127.0.0.1/'");
                // |= keeps a true result once seen, so a refresh that ends before Wait polls still
                // counts.
                iHost.Framework.Execute(() => watcher = iHost.Engine.MediaApps.Values.Single().CreateWatcher(null, (v, p) => refreshing |= v.IsQueued || v.IsRefreshing));
                tab.Send(tab.IdAfter(label, "\\$\\('#(\\d+)'\\)\\.addClass\\(\"tile-refreshbutton\"\\)"), "click");
                Wait(() => refreshing);
                iHost.Framework.Execute(() => watcher.Dispose());

                // The app stays disabled in the shared engine once this test ends.
                tab.Send(tab.IdAfter(label, "id='(\\d+)' data-ohj='ohjswitch'"), "toggle", "value", "false");
                Wait(() => !iHost.Engine.MediaApps.Values.Single().Value.IsEnabled);
            }
        }

        [Fact]
        public void PreferencesOfferTheUpdateNameTheServerAndBackLeaves()
        {
            // A feed offering 9.9.9, above the app's 1.2.3, should make the updates badge show.
            File.WriteAllText(Path.Combine(iHost.Root, "feed"), "9.9.9");
            iHost.Helper.SetOption("UpdateFeed", Path.Combine(iHost.Root, "feed"));
            bool requested = false;
            iHost.Mediator.EventUpdateRequested += (s, e) => requested = true;
            using (var tab = new PageTab(iHost.AppId))
            {
                int mark = tab.Mark;
                tab.Send(tab.Classed("header-preferences"), "click");
                // "Songbox v1.2.3" is made from the name and version passed to the app's
                // constructor.
                tab.Label("Songbox v1.2.3", mark);
                tab.WaitFor("xappforms\\.show\\('" + tab.Classed("header-updatesbadge") + "'", mark);
                // The Update button raises the mediator's EventUpdateRequested.
                tab.Send(tab.WaitFor("id='(\\d+)' class='button'>Update<").Groups[1].Value, "click");
                Wait(() => requested);
                string name = tab.IdAfter(tab.Label("Server name"), "\\$\\('#(\\d+)'\\)\\.addClass\\(\"tile-textbox\"\\)");
                tab.Send(name, "ohjtextboxenter", "value", "Kitchen");
                Wait(() => iHost.Engine.FriendlyName.Value == "Kitchen");
                tab.Send(tab.IdAfter(tab.Label("Crash data"), "id='(\\d+)' data-ohj='ohjswitch'"), "toggle", "value", "true");
                Wait(() => iHost.Helper.PrivacyOptions.CrashData);

                mark = tab.Mark;
                // Back returns to the main screen, whose label is the "Manage your music" text
                // passed to the constructor.
                tab.Send(tab.Classed("body-backbutton"), "click");
                tab.Label("Manage your music", mark);
            }
        }
    }
}
