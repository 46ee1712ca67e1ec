using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Songbox.Tests
{
    public class JukeboxTests : IDisposable
    {
        private static readonly XNamespace kXhtml = "http://www.w3.org/1999/xhtml";
        private static readonly XNamespace kPlaylist = "urn:peldevio-co-uk/playlist";

        private readonly LibraryEngine iHost = new LibraryEngine();

        public JukeboxTests()
        {
            ControlPoint.UseFreeHttpPort(iHost);
        }

        public void Dispose()
        {
            iHost.Dispose();
        }

        private string Url(string aFile)
        {
            return "http://127.0.0.1:" + iHost.Engine.HttpPort.Value + "/jukebox/" + aFile;
        }

        [Fact]
        public void IndexListsEveryAlbumAndEachCodeGivesItsTracks()
        {
            iHost.StartScanned();

            Assert.Equal("", (string)XDocument.Parse(ControlPoint.Get(Url("index.html")).TrimStart('\uFEFF')).Root.Attribute(XNamespace.Xml + "lang"));
            var albums = Codes();
            Assert.Equal(new[] { "100", "101", "102" }, albums.Values.OrderBy(c => c));

            var tracks = new Dictionary<string, string[]> { { "First", new[] { "Blue Song", "Red Song" } }, { "Cat Album", new[] { "Purr" } }, { "Mix", new[] { "Green", "Yellow" } } };
            foreach (var album in albums)
            {
                XElement playlist = XElement.Parse(ControlPoint.Get(Url(album.Value + ".dpl")));
                var titles = playlist.Elements(kPlaylist + "Track").Select(t => t.Descendants(ControlPoint.kDc + "title").Single().Value);
                Assert.Equal(tracks[album.Key], titles.OrderBy(t => t));
                Assert.All(playlist.Descendants(ControlPoint.kDidl + "res"), r => Assert.StartsWith("http://127.0.0.1:" + iHost.Engine.HttpPort.Value + "/audio/", r.Value));
            }

            var e = Assert.Throws<WebException>(() => ControlPoint.Get(Url("999.dpl")));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }

        private Dictionary<string, string> Codes()
        {
            XElement index = XDocument.Parse(ControlPoint.Get(Url("index.html")).TrimStart('\uFEFF')).Root;
            return index.Descendants(kXhtml + "section").ToDictionary(s => s.Element(kXhtml + "h1").Value, s => s.Elements(kXhtml + "p").Last().Value);
        }

        [Fact]
        public void CodesSurviveARescan()
        {
            iHost.StartScanned();
            var before = Codes();
            using (var file = TagLib.File.Create(Path.Combine(iHost.Music, "First", "b.mp3")))
            {
                file.Tag.Title = "Red Song Again";
                file.Save();
            }
            iHost.Engine.Scan(iHost.Music);

            LibraryEngine.Wait(() => ControlPoint.Get(Url("index.html")).Contains("Red Song Again"));
            Assert.Equal(before, Codes());
        }
    }
}
