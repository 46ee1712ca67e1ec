using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyreTro.MediaServer;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    /// <summary>
    /// Media apps read from a local bare repository made here: one app whose feed is a file:// XML with two
    /// stations and a link to a second feed.
    /// </summary>
    public class MediaAppTests : IDisposable
    {
        private const string kXsl = @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:template match='/plugin'>
    <plugin><name>Test Radio</name><period>0</period><description>d</description><link>http://127.0.0.1/</link>
      <artwork>file:///nonexistent/logo.png</artwork><enabled>true</enabled><container>FEED</container></plugin>
  </xsl:template>
  <xsl:template match='/container'>
    <xsl:variable name='doc' select='document(string(.))'/>
    <container name='{$doc/stations/@title}'>
      <xsl:for-each select='$doc/stations/station'>
        <item><metadatum tag='a.title'><xsl:value-of select='@name'/></metadatum><metadatum tag='a.uri'><xsl:value-of select='@url'/></metadatum></item>
      </xsl:for-each>
      <xsl:for-each select='$doc/stations/folder'><container><xsl:value-of select='@href'/></container></xsl:for-each>
    </container>
  </xsl:template>
</xsl:stylesheet>";

        private readonly string iRoot;
        private readonly WatchableThread iThread;
        private readonly TagManager iTagManager;

        public MediaAppTests()
        {
            iRoot = Path.Combine(Path.GetTempPath(), "mediaapps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(iRoot, "src"));
            File.WriteAllText(Path.Combine(iRoot, "feed.xml"), "<stations title='Test Stations'><station name='One' url='http://127.0.0.1:8000/one.mp3'/>"
                + "<station name='Two' url='http://127.0.0.1:8000/two.mp3'/><folder href='file://" + iRoot + "/more.xml'/></stations>");
            File.WriteAllText(Path.Combine(iRoot, "more.xml"), "<stations title='More Stations'><station name='Three' url='http://127.0.0.1:8000/three.mp3'/></stations>");
            File.WriteAllBytes(Path.Combine(iRoot, "logo.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            File.WriteAllText(Path.Combine(iRoot, "src", "testradio.xsl"), kXsl.Replace("FEED", "file://" + iRoot + "/feed.xml").Replace("file:///nonexistent", "file://" + iRoot));
            Git("init -q -b master .");
            Git("add testradio.xsl");
            Git("-c user.name=t -c user.email=t@example.invalid commit -qm add");
            Git("clone -q --bare . ../apps.git");
            iThread = new WatchableThread(e => { });
            iTagManager = new TagManager();
        }

        public void Dispose()
        {
            iThread.Dispose();
            Directory.Delete(iRoot, true);
        }

        private void Git(string aArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("git", aArguments);
            info.WorkingDirectory = Path.Combine(iRoot, "src");
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private MediaAppManager Create()
        {
            return new MediaAppManager(Path.Combine(iRoot, "data"), iThread, "file://" + iRoot + "/apps.git", iTagManager, new ImageResourceLocator(new ImageAnalyser(a => a())));
        }

        private static List<IBrowsableObject> WaitFor(Func<IEnumerable<IBrowsableObject>> aGet, Func<List<IBrowsableObject>, bool> aDone)
        {
            Func<List<IBrowsableObject>> list = () => (aGet() ?? new IBrowsableObject[0]).ToList();
            LibraryEngine.Wait(() => aDone(list()));
            return list();
        }

        private static string Local(IBrowsableObject aObject)
        {
            return aObject.Id.Substring("mediaapp/".Length);
        }

        private List<IBrowsableObject> WaitLoaded(MediaAppManager aManager)
        {
            return WaitFor(() => aManager.Children(null), l => l.Count == 1 && ((IBrowsableContainer)l[0]).Name == "Test Stations");
        }

        [Fact]
        public void AppFromRepositoryIsBrowsable()
        {
            using (MediaAppManager manager = Create())
            {
                IBrowsableObject app = Assert.Single(WaitLoaded(manager));

                List<IBrowsableObject> children = WaitFor(() => manager.Children(Local(app)),
                    l => l.OfType<IBrowsableContainer>().Any(c => c.Name == "More Stations"));
                Assert.Equal(new[] { "One", "Two" }, children.OfType<IBrowsableDatum>().Select(d => d.Metadata.First(m => m.Tag == iTagManager.Audio.Title).Value));
                Assert.Equal("http://127.0.0.1:8000/one.mp3", children.OfType<IBrowsableDatum>().First().Metadata.First(m => m.Tag == iTagManager.Audio.Uri).Value);
                IBrowsableContainer more = Assert.Single(children.OfType<IBrowsableContainer>());
                Assert.Single(manager.Children(Local(more)).OfType<IBrowsableDatum>());
                // Artwork that was never cached falls back to the app's own.
                Assert.Equal(70u, manager.Find(new[] { "testradio", "unknown" }, "size=0").Bytes);
            }
        }

        [Fact]
        public void DisabledAppIsHidden()
        {
            using (MediaAppManager manager = Create())
            {
                Assert.Single(WaitLoaded(manager));
                manager.SetMediaAppEnabled("testradio", false);
                Assert.Empty(manager.Children(null));
                Assert.Equal("enabled False", File.ReadAllText(Path.Combine(iRoot, "data", "MediaApps", "testradio", "settings")).Trim());
            }
        }

        [Fact]
        public void AppChangedInRepositoryIsReloaded()
        {
            using (MediaAppManager manager = Create())
            {
                Assert.Single(WaitLoaded(manager));
                File.WriteAllText(Path.Combine(iRoot, "src", "testradio.xsl"), kXsl.Replace("FEED", "file://" + iRoot + "/more.xml"));
                Git("-c user.name=t -c user.email=t@example.invalid commit -qam change");
                Git("push -q ../apps.git master");
                manager.RefreshMediaAppGit();

                List<IBrowsableObject> apps = WaitFor(() => manager.Children(null), l => ((IBrowsableContainer)l[0]).Name == "More Stations");
                Assert.Single(apps);
            }
        }

        [Fact]
        public void AppRemovedFromRepositoryIsRemoved()
        {
            using (MediaAppManager manager = Create())
            {
                Assert.Single(WaitLoaded(manager));
                Git("rm -q testradio.xsl");
                Git("-c user.name=t -c user.email=t@example.invalid commit -qm remove");
                Git("push -q ../apps.git master");
                manager.RefreshMediaAppGit();

                WaitFor(() => manager.Children(null), l => l.Count == 0);
                Assert.False(Directory.Exists(Path.Combine(iRoot, "data", "MediaApps", "testradio")));
            }
        }

        private sealed class NodeWithContainers : BrowsableNode
        {
            private readonly string[] iContainers;

            public NodeWithContainers(string aId, params string[] aContainers)
                : base(aId, null, aId, null, null, null)
            {
                iContainers = aContainers;
            }

            public override IEnumerable<IBrowsableNodeObject> Children
            {
                get { return iContainers.Select(c => new BrowsableNodeContainer(c)); }
            }
        }

        [Fact]
        public void ChildContainerNotRegisteredIsSkipped()
        {
            BrowsableNodeManager manager = new BrowsableNodeManager("mediaapp");
            using (IAtomic t = manager.CreateTransaction())
            {
                manager.Add(t, new NodeWithContainers("p", "gone", "kept"));
                manager.Add(t, new BrowsableNode("kept", "p", "Kept", null, null, null));
            }
            Assert.Equal(new[] { "Kept" }, manager.Children("p").Cast<IBrowsableContainer>().Select(c => c.Name));
        }

        [Fact]
        public void HtmlFetchClosesTheFetchedFile()
        {
            string page = Path.Combine(iRoot, "page.html");
            File.WriteAllText(page, "<html><body><p>text</body></html>");
            using ((Stream)new HapXmlUrlResolver().GetEntity(new Uri(page), null, typeof(Stream)))
            {
            }
            // Opening the file alone fails while the resolver still holds it open.
            new FileStream(page, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
