/*
 * Tests playlists three ways. An .m3u file in the library is browsed through the engine's UPnP
 * browsable after a scan. PlaylistScannerM3u is called directly on a single file. A
 * PlaylistManager stores a playlist under a folder and is then reopened on the same folder. Each
 * test gets its own LibraryEngine and temporary folder, disposed after the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CyreTro.MediaServer.Server;
using Xunit;

namespace Songbox.Tests
{
    public class PlaylistTests : IDisposable
    {
        private readonly LibraryEngine iHost = new LibraryEngine();

        public PlaylistTests()
        {
            ControlPoint.UseFreeHttpPort(iHost);
        }

        public void Dispose()
        {
            iHost.Dispose();
        }

        private XElement Children(string aId)
        {
            uint total, returned, updateId;
            // Start 0 and count 0; with these the tests get every child of the container, parsed
            // as DIDL-Lite XML.
            return XElement.Parse(iHost.Engine.UpnpBrowsable.Children(aId, 0, 0, out total, out returned, out updateId));
        }

        [Fact]
        public void ScannedM3uIsBrowsableWithItsEntriesResolvedToTheLibrary()
        {
            // b.mp3 comes before a.mp3, and a has an EXTINF line with a different name. The
            // expected titles show that file order is kept and that titles come from the library
            // tags, not from the EXTINF text.
            File.WriteAllText(Path.Combine(iHost.Music, "First", "best.m3u"), "#EXTM3U\nb.mp3\n#EXTINF:123,Someone - Other Name\na.mp3\n");
            iHost.StartScanned();

            // StartScanned returns once the five tracks answer, so the playlist container is
            // polled until it has children.
            LibraryEngine.Wait(() => Children("playlist").Elements().Any());
            XElement playlist = ControlPoint.Titled(Children("playlist"), "best");
            XElement entries = Children(playlist.Attribute("id").Value);

            Assert.Equal(new[] { "Red Song", "Blue Song" }, entries.Elements().Select(e => e.Element(ControlPoint.kDc + "title").Value));
            Assert.All(entries.Elements(), e => Assert.Contains("/audio/", e.Element(ControlPoint.kDidl + "res").Value));
        }

        [Fact]
        public void RelativeM3uEntryWithAHashInItsNameKeepsItsWholePath()
        {
            string list = Path.Combine(iHost.Music, "First", "odd.m3u");
            // The '#' must stay in the file name rather than start a URI fragment, so LocalPath
            // keeps the whole name.
            File.WriteAllText(list, "a#1.mp3\n");
            IPlaylistItem entry = new PlaylistScannerM3u().Scan(new FileInfo(list)).Single();
            Assert.Equal(Path.Combine(iHost.Music, "First", "a#1.mp3"), entry.Uri.LocalPath);
        }

        private class Listener : IPlaylistManagerListener
        {
            /// <summary>
            /// Counts notifications about the playlist list and about one playlist's entries
            /// together; image and metadata notices are ignored.
            /// </summary>
            public int Changes;
            public void ImagesChanged() { }
            public void MetadataChanged() { }
            public void PlaylistsChanged() { Changes++; }
            public void PlaylistChanged() { Changes++; }
        }

        [Fact]
        public void StoredPlaylistSurvivesARestart()
        {
            string root = Path.Combine(iHost.Root, "Stored");
            var manager = new PlaylistManager(root, "/icon/icon");
            var listener = new Listener();
            manager.SetListener(listener);
            IPlaylist playlist = manager.PlaylistInsert(0, "Party", "Loud", 0);
            uint first, second;
            manager.Insert(playlist.Id, 0, "<DIDL-Lite>one</DIDL-Lite>", out first);
            manager.Insert(playlist.Id, 0, "<DIDL-Lite>two</DIDL-Lite>", out second);
            // Index 99 lies past the two entries, so Insert returns null. It also adds no change,
            // which is why the count below is 3: one PlaylistInsert and two Inserts.
            Assert.Null(manager.Insert(playlist.Id, 99, "x", out _));
            Assert.Equal(3, listener.Changes);
            // Disposing the first manager before the second one opens the same folder is what
            // makes this a restart.
            manager.Dispose();

            manager = new PlaylistManager(root, "/icon/icon");
            // Ids come back as 4 bytes each, high byte first, so an id under 256 appears as 0, 0,
            // 0, id.
            Assert.Equal(new byte[] { 0, 0, 0, (byte)playlist.Id }, manager.PlaylistIdArray);
            Assert.Equal("Party", manager.PlaylistRead(playlist.Id).Name);
            // Both entries went in at index 0, so the second entry comes first.
            Assert.Equal(new byte[] { 0, 0, 0, (byte)second, 0, 0, 0, (byte)first }, manager.IdArray(playlist.Id));
            Assert.Equal("<DIDL-Lite>two</DIDL-Lite>", manager.Read(playlist.Id, second));
            manager.Dispose();
        }
    }
}
