using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using CyreTro.Os;
using CyreTro.Os.App;
using ICSharpCode.SharpZipLib.Zip;
using Peldevio.Core;
using peldevio.co.uk;
using Xunit;

// This assembly doubles as an app package for InstallZip.
[assembly: IsApp]

namespace Songbox.Tests
{
    // An app whose page shows one button; its clicks are counted.
    [IsAppFactoryV1]
    public class TestAppFactory : IAppFactory, IApp, IXappForms, IXappFormsTab
    {
        public string ButtonId;
        /// <summary>
        /// Clicks arrive on a framework thread; the test waits on this event.
        /// </summary>
        public readonly ManualResetEvent Clicked = new ManualResetEvent(false);

        public IAppVersion Version { get { return new AppVersion(1, 0, 0); } }
        public string Name { get { return "Test"; } }
        public string Description { get { return "Test"; } }
        public string Icon { get { return "icon.png"; } }
        public bool RequiresUser { get { return false; } }

        public IApp Create(IAppHandler aHandler)
        {
            aHandler.RegisterXapp(this, "main.css");
            return this;
        }

        public IXappResource GetResource(IEnumerable<string> aPath, string aQuery) { return null; }

        public IXappFormsTab CreateTab(IXappFormsTabHandler aHandler)
        {
            IButtonControl button = aHandler.CreateButton("Press");
            button.Click += (s, e) => Clicked.Set();
            aHandler.SetRoot(button);
            // Only set once the tab is opened, so read it after the open request.
            ButtonId = button.Id;
            return this;
        }

        public void Dispose() { }
    }

    // Every test class that opens a Framework (fixed port) joins this collection, so they never run at once.
    [Collection("Framework")]
    public class HostTests : IDisposable
    {
        private readonly string iRoot;
        private readonly List<Exception> iErrors = new List<Exception>();

        public HostTests()
        {
            iRoot = Path.Combine(Path.GetTempPath(), "HostTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(iRoot);
        }

        public void Dispose()
        {
            Directory.Delete(iRoot, true);
        }

        private Framework CreateFramework()
        {
            // Errors can come from several framework threads, hence the lock. The first test
            // asserts there are none.
            return new Framework(iRoot, iRoot, new Handler(e => { lock (iErrors) iErrors.Add(e); }));
        }

        [Fact]
        public void PageTabScriptAndClickGoThroughTheFramework()
        {
            TestAppFactory app = new TestAppFactory();
            using (Framework framework = CreateFramework())
            {
                string id = framework.InstallFactory(app);
                framework.Open();
                string os = "http://127.0.0.1:" + framework.HttpPort + "/os/";
                WebClient client = new WebClient();

                // The app id is the factory's full type name in lower case.
                Assert.Equal("songbox.tests.testappfactory", id);
                string page = client.DownloadString(os + "res/" + id + "/index.html");
                Assert.Contains("<link rel=\"stylesheet\" href=\"main.css\">", page);
                Assert.Contains("xappforms.open('" + id + "')", page);

                // The open reply is JSON carrying the tab number as a string; the regex pulls it
                // out.
                string tab = Regex.Match(client.UploadString(os + "tab/" + id + "/open", ""), "\"tab\":\"(\\d+)\"").Groups[1].Value;
                // seq=0 fetches the scripts queued since the tab opened. Unescaping undoes the
                // JSON escaping so the text compares as written.
                string scripts = Regex.Unescape(client.DownloadString(os + "tab/" + tab + "/rx?seq=0"));
                Assert.Contains("xappforms.tx('" + app.ButtonId + "','click',[])", scripts);
                Assert.Contains("$('body').prepend($('#" + app.ButtonId + "'))", scripts);

                // Events are posted as a JSON array of {id, e, p}; "click" takes no parameters.
                client.UploadString(os + "tab/" + tab + "/tx", "[{\"id\":\"" + app.ButtonId + "\",\"e\":\"click\",\"p\":[]}]");
                // The click is handled asynchronously, so wait up to five seconds.
                Assert.True(app.Clicked.WaitOne(5000));
            }
            // Checked after the framework is disposed, so errors raised while shutting down are
            // counted too.
            Assert.Empty(iErrors);
        }

        [Fact]
        public void AppInAppsFolderIsLoadedAtStart()
        {
            // The folder is named after the app id, and App.dll is this test assembly.
            string folder = Path.Combine(iRoot, "Apps", "songbox.tests.testappfactory");
            Directory.CreateDirectory(folder);
            File.Copy(typeof(TestAppFactory).Assembly.Location, Path.Combine(folder, "App.dll"));

            using (Framework framework = CreateFramework())
            {
                framework.Open();
                string page = new WebClient().DownloadString("http://127.0.0.1:" + framework.HttpPort + "/os/res/songbox.tests.testappfactory/index.html");
                Assert.Contains("xappforms.open('songbox.tests.testappfactory')", page);
            }
        }

        [Fact]
        public void InstallZipReturnsTheFactoryClass()
        {
            string package = Path.Combine(iRoot, "package");
            Directory.CreateDirectory(package);
            File.Copy(typeof(TestAppFactory).Assembly.Location, Path.Combine(package, "App.dll"));
            string zip = Path.Combine(iRoot, "app.zip");
            // Non-recursive, so the zip holds App.dll only.
            new FastZip().CreateZip(zip, package, false, null);

            using (Framework framework = CreateFramework())
            {
                // InstallZip returns the factory's type name with its original case, unlike the
                // lower-case id.
                Assert.Equal("Songbox.Tests.TestAppFactory", new AppManager(framework, null).InstallZip(zip));
            }
        }

        [Fact]
        public void InstallZipTakesFilesInFoldersWithoutFolderEntries()
        {
            // FastZip writes no entry for a folder that holds files.
            string package = Path.Combine(iRoot, "package");
            Directory.CreateDirectory(Path.Combine(package, "css"));
            File.Copy(typeof(TestAppFactory).Assembly.Location, Path.Combine(package, "App.dll"));
            File.WriteAllText(Path.Combine(package, "css", "main.css"), "body {}");
            string zip = Path.Combine(iRoot, "app.zip");
            // Recursive, so css/main.css goes into the zip without an entry for the css folder.
            new FastZip().CreateZip(zip, package, true, null);

            using (Framework framework = CreateFramework())
            {
                Assert.Equal("Songbox.Tests.TestAppFactory", new AppManager(framework, null).InstallZip(zip));
                // The package is unpacked under TemporaryInstall, keeping its folders.
                Assert.True(File.Exists(Path.Combine(iRoot, "TemporaryInstall", "css", "main.css")));
            }
        }

        [Fact]
        public void CrashIsReportedOnlyWhileCrashDataIsAllowed()
        {
            // Crash data is allowed through Options.txt in the root.
            File.WriteAllText(Path.Combine(iRoot, "Options.txt"), "CrashData=true");
            var helper = new Helper(new string[] { }, new Peldevio.Core.AssemblyInfo(typeof(HostTests).Assembly),
                new SongboxSystemInfo(null, iRoot, iRoot), new Peldevio.AppSupport.NetworkInfo(), new InvokerNonMainThread());
            var songbox = new peldevio.co.uk.Songbox(helper, new MediatorAutoUpdate(helper, true, () => { }), null);

            songbox.Dump(new CrashLog(new Exception("first crash")));
            Assert.Contains("first crash", File.ReadAllText(Assert.Single(Directory.GetFiles(iRoot, "DebugReport-*"))));

            helper.PrivacyOptions.CrashData = false;
            songbox.Dump(new CrashLog(new Exception("second crash")));
            // With crash data turned off, the second crash adds no report.
            Assert.Single(Directory.GetFiles(iRoot, "DebugReport-*"));
        }
    }
}
