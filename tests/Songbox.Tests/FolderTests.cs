/*
 * Runs the folder pipeline over real files. FolderManager passes work through
 * FolderDatabaseHandler, the scanned handler and the analyser to FolderAnalysedHandler, which
 * stores the results in SQLite. FolderLibrary builds the files on disk and wires that chain, and
 * its helpers read stored items back by realm and tag. Results arrive after the calls return, so
 * each test polls with LibraryEngine.Wait until the stored state matches before asserting. The
 * tests cover a first add, a rescan after files change, removal of a folder, and the checks that
 * reject bad paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using CyreTro.MediaServer;
using CyreTro.MediaServer.Database.SQLite;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    /// <summary>
    /// The folder pipeline as Engine.cs joins it, over a temporary Music folder: "Band - First" with
    /// two tagged WAV tracks, a 400x300 cover.png and best.m3u; a loose track in Music, untagged but
    /// for an embedded picture.
    /// </summary>
    internal sealed class FolderLibrary : IDisposable
    {
        /// <summary>
        /// A fresh directory per instance, which Dispose deletes whole.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "folder-" + Guid.NewGuid().ToString("N"));
        public readonly string Music;
        public readonly string Album;
        public readonly WatchableThread Thread = new WatchableThread(e => { });
        public readonly TagManager Tags = new TagManager();
        public readonly DatabaseSQLite Database;
        public readonly FolderManager Folders;

        /// <summary>
        /// The files are built before the pipeline exists, so nothing is analysed until a test
        /// calls Add.
        /// </summary>
        public FolderLibrary()
        {
            Music = Path.Combine(Root, "Music");
            Album = Path.Combine(Music, "Band - First");
            Directory.CreateDirectory(Album);
            Wav(Path.Combine(Album, "a.wav"), "One", "First", 1);
            Wav(Path.Combine(Album, "b.wav"), "Two", "First", 2);
            // The loose track is written without tags; below, it gets only an embedded picture.
            Wav(Path.Combine(Music, "loose.wav"), null, null, 0);
            // cover.png is saved inside this block before the Picture reads it, and file.Save
            // writes that picture into loose.wav.
            using (var cover = new Bitmap(400, 300))
            using (var file = TagLib.File.Create(Path.Combine(Music, "loose.wav")))
            {
                cover.Save(Path.Combine(Album, "cover.png"), ImageFormat.Png);
                file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(Path.Combine(Album, "cover.png")) };
                file.Save();
            }
            // Two entries, the first with an EXTINF line giving duration 123 and the text Band -
            // One; the first test expects two Playlist items from this file.
            File.WriteAllText(Path.Combine(Album, "best.m3u"), "#EXTM3U\n#EXTINF:123,Band - One\na.wav\nb.wav\n");

            Database = new DatabaseSQLite(Path.Combine(Root, "Data"), Tags, m => { }, new MigrationFactory(Tags, m => { }));
            // Handlers are built innermost first, each wrapping the next, so the chain ends in the
            // handler that writes to Database.
            var analysed = new FolderAnalysedHandler(Database, Tags, () => { });
            var scanned = new FolderScannedHandler(new FolderAnalyser(Tags), analysed);
            Folders = new FolderManager(Thread, Database, new FolderDatabaseHandler(new FolderScanner(Tags), scanned));
        }

        /// <summary>
        /// One second of 8 kHz 8-bit mono PCM, tagged with TagLib# unless aTitle is null.
        /// </summary>
        private static void Wav(string aPath, string aTitle, string aAlbum, uint aTrack)
        {
            var wav = new MemoryStream();
            var writer = new BinaryWriter(wav, Encoding.ASCII);
            // A canonical 44-byte WAV header: the RIFF size of 36 + 8000 is the file length minus
            // the first 8 bytes. Then comes a 16-byte fmt chunk for PCM (format 1, one channel,
            // 8000 Hz, 8000 bytes per second, block align 1, 8 bits) and an 8000-byte data chunk.
            writer.Write("RIFF".ToCharArray()); writer.Write(36 + 8000); writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000);
            writer.Write((short)1); writer.Write((short)8); writer.Write("data".ToCharArray()); writer.Write(8000);
            // 128 is the midpoint of unsigned 8-bit samples, so this is one second of silence;
            // 8000 bytes at 8000 bytes per second give the duration of 1 and the 64000 bit/s
            // bitrate that the first test expects.
            writer.Write(Enumerable.Repeat((byte)128, 8000).ToArray());
            File.WriteAllBytes(aPath, wav.ToArray());

            // Tags are added once the raw file exists, by opening it with TagLib# and saving it in
            // place.
            if (aTitle != null)
            {
                using (var file = TagLib.File.Create(aPath))
                {
                    file.Tag.Title = aTitle;
                    file.Tag.Performers = new[] { "Band" };
                    file.Tag.Album = aAlbum;
                    file.Tag.Track = aTrack;
                    file.Tag.Year = 1987;
                    file.Tag.Genres = new[] { "Rock" };
                    file.Save();
                }
            }
        }

        /// <summary>
        /// Selects stored items by their Realm system tag: Server for tracks and Playlist for
        /// playlist entries.
        /// </summary>
        public List<IDatum> Items(TagRealm aRealm)
        {
            return Database.Enumerate(Database.Where(null, Tags.System.Realm, aRealm.ToString())).ToList();
        }

        public IDatum Track(string aTitle)
        {
            // The untagged loose track has no Title, so First gives null there and the check skips
            // it.
            return Items(TagRealm.Server).Single(d => d.First(Tags.Audio.Title) != null && d.First(Tags.Audio.Title).Value == aTitle);
        }

        public string Value(IDatum aDatum, string aTag)
        {
            return aDatum.First(Tags.Audio[aTag]).Value;
        }

        public void Dispose()
        {
            // Disposes FolderManager before the database and thread it uses, and deletes the
            // directory only after the database has been disposed.
            Folders.Dispose();
            Database.Dispose();
            Thread.Dispose();
            Directory.Delete(Root, true);
        }
    }

    public class FolderTests : IDisposable
    {
        private readonly FolderLibrary iLibrary = new FolderLibrary();

        public void Dispose()
        {
            iLibrary.Dispose();
        }

        [Fact]
        public void AddingAFolderStoresTracksAlbumsArtworkAndPlaylists()
        {
            // A trailing slash is accepted; the status Id checked below is the path without it.
            iLibrary.Folders.Add(iLibrary.Music + "/", false);
            // Three tracks, the two album tracks plus the loose one, and the two playlist entries.
            LibraryEngine.Wait(() => iLibrary.Items(TagRealm.Server).Count == 3 && iLibrary.Items(TagRealm.Playlist).Count == 2);

            IDatum one = iLibrary.Track("One");
            Assert.Equal("Band", iLibrary.Value(one, "artist"));
            Assert.Equal("First", iLibrary.Value(one, "album.title"));
            Assert.Equal("Band", iLibrary.Value(one, "album.artist"));
            Assert.Equal("1", iLibrary.Value(one, "track"));
            Assert.Equal("1987", iLibrary.Value(one, "year"));
            Assert.Equal("Rock", iLibrary.Value(one, "genre"));
            Assert.Equal("1", iLibrary.Value(one, "duration"));
            Assert.Equal("64000", iLibrary.Value(one, "bitrate"));
            Assert.Equal("wav", iLibrary.Value(one, "codec"));
            // The album takes the cover.png in its folder as artwork, and both tracks share one
            // album key.
            Assert.Equal(Path.Combine(iLibrary.Album, "cover.png"), iLibrary.Value(one, "album.artworkfilename"));
            Assert.Equal(iLibrary.Value(one, "album"), iLibrary.Value(iLibrary.Track("Two"), "album"));

            // The untagged track is put in an album named after its folder, its embedded picture the artwork.
            IDatum loose = iLibrary.Items(TagRealm.Server).Single(d => iLibrary.Value(d, "album.title") == "Music");
            Assert.NotEqual(iLibrary.Value(one, "album"), iLibrary.Value(loose, "album"));
            string art = iLibrary.Value(loose, "album.artworkfilename");
            Assert.Equal(Path.Combine(iLibrary.Music, "loose.wav"), art);
            // The locator finds the embedded PNG inside loose.wav itself.
            Assert.Equal("image/png", new ImageResourceLocator(new ImageAnalyser(a => a())).Find(art, null).MimeType);

            // The entry with a Duration comes from the EXTINF line; its playlist title is the file
            // name without its extension.
            IDatum entry = iLibrary.Items(TagRealm.Playlist).Single(d => d.First(iLibrary.Tags.Playlist.Duration) != null);
            Assert.Equal("best", entry.First(iLibrary.Tags.Playlist.PlaylistTitle).Value);
            Assert.Equal("One", entry.First(iLibrary.Tags.Playlist.Title).Value);

            IWatchable<IFolderStatus> status = iLibrary.Folders.Folders.Values.Single();
            Assert.Equal(iLibrary.Music, status.Id);
            // The folder status settles as present and no longer scanning.
            LibraryEngine.Wait(() => status.Value.Present && !status.Value.Scanning);
        }

        [Fact]
        public void RescanPicksUpRemovedAndAddedFiles()
        {
            iLibrary.Folders.Add(iLibrary.Music, false);
            LibraryEngine.Wait(() => iLibrary.Items(TagRealm.Server).Count == 3);

            // The loose track is removed and a copy of a.wav is added in a new subfolder before
            // the rescan, so the count stays three while no item keeps the Music album title.
            File.Delete(Path.Combine(iLibrary.Music, "loose.wav"));
            Directory.CreateDirectory(Path.Combine(iLibrary.Music, "More"));
            File.Copy(Path.Combine(iLibrary.Album, "a.wav"), Path.Combine(iLibrary.Music, "More", "c.wav"));
            iLibrary.Folders.Scan(iLibrary.Music);

            LibraryEngine.Wait(() => iLibrary.Items(TagRealm.Server).Select(d => iLibrary.Value(d, "album.title")).Count(a => a == "Music") == 0
                && iLibrary.Items(TagRealm.Server).Count == 3);
        }

        [Fact]
        public void RemovingAFolderRemovesItsItemsAndStatus()
        {
            iLibrary.Folders.Add(iLibrary.Music, false);
            LibraryEngine.Wait(() => iLibrary.Items(TagRealm.Server).Count == 3);

            // Removal is expected to clear tracks, playlist entries, the database folder rows and
            // the manager's status entry.
            iLibrary.Folders.Remove(iLibrary.Music);

            LibraryEngine.Wait(() => iLibrary.Items(TagRealm.Server).Count == 0 && iLibrary.Items(TagRealm.Playlist).Count == 0
                && !iLibrary.Database.AllFolders().Any() && !iLibrary.Folders.Folders.Values.Any());
        }

        [Fact]
        public void AddRejectsBadPaths()
        {
            // With Music added, its Album subfolder and its Root parent both overlap it; a
            // relative path, a missing path and a repeat each raise their own exception.
            iLibrary.Folders.Add(iLibrary.Music, false);

            Assert.Throws<FolderManagerRelativePathException>(() => iLibrary.Folders.Add("Music", false));
            Assert.Throws<FolderManagerInvalidPathException>(() => iLibrary.Folders.Add(Path.Combine(iLibrary.Root, "none"), false));
            Assert.Throws<FolderManagerDuplicatePathException>(() => iLibrary.Folders.Add(iLibrary.Music, false));
            Assert.Throws<FolderManagerOverlappingPathException>(() => iLibrary.Folders.Add(iLibrary.Album, false));
            Assert.Throws<FolderManagerOverlappingPathException>(() => iLibrary.Folders.Add(iLibrary.Root, false));
        }
    }
}
