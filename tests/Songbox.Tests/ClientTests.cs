/*
 * Drives the client-side Browser and Searcher against a scanned library engine. Each page is read
 * by enumerating it as ViewableDatum and taking one tag's value from each row. Each test class
 * instance owns one LibraryEngine and disposes it after its test.
 */
using System.Linq;
using CyreTro.MediaServer;
using CyreTro.MediaServer.Client;
using CyreTro.MediaServer.Server;
using Xunit;

namespace Songbox.Tests
{
    public class ClientTests : System.IDisposable
    {
        private readonly LibraryEngine iHost = new LibraryEngine();

        public void Dispose()
        {
            iHost.Dispose();
        }

        /// <summary>
        /// Returns the given tag's value for each row of the page the browser currently shows, in
        /// enumeration order.
        /// </summary>
        private static string[] Page(Browser aBrowser, CyreTro.Os.App.ITag aTag)
        {
            return aBrowser.Cast<ViewableDatum>().Select(v => v.Find(aTag)).ToArray();
        }

        [Fact]
        public void BrowserGoesDownThroughArtistAndBackUp()
        {
            Engine engine = iHost.StartScanned();
            var audio = engine.TagManager.Audio;
            // The top level is served from the precache, filled once the scan is seen.
            LibraryEngine.Wait(() => engine.Query("server list album.artist").Count() == 3);

            var browser = new Browser(engine, engine);
            browser.Open();
            Assert.Equal(new[] { "Artist", "Album", "Genre", "Year", "Classical" }, browser.Cast<ViewableDatum>().Select(v => v.ToString()));

            // Each Down(0) opens the first row of the current page: first the Artist category,
            // then the first album artist, then that artist's first album.
            browser.Down(0);
            Assert.Equal(new[] { "The Band", "Cat", "Various Artists" }, Page(browser, audio.AlbumArtist));

            browser.Down(0);
            Assert.Equal("/Artist/The Band", browser.Path);
            Assert.Equal(new[] { "First" }, Page(browser, audio.AlbumTitle));

            browser.Down(0);
            Assert.Equal("Items", browser.PageType);
            Assert.Equal(new[] { "Red Song", "Blue Song" }, Page(browser, audio.Title));
            // Copying into an ArrayList reads the browser as a non-generic collection, which is
            // expected to give the same rows as enumerating it directly.
            Assert.Equal(new[] { "Red Song", "Blue Song" }, new System.Collections.ArrayList(browser).Cast<ViewableDatum>().Select(v => v.Find(audio.Title)));

            // Two Ups leave the track page and then the album page, returning to the Artist folder
            // list with its rows unchanged.
            browser.Up();
            browser.Up();
            Assert.Equal(new[] { "Artist" }, browser.Location);
            Assert.Equal("Folders", browser.PageType);
            Assert.Equal(new[] { "The Band", "Cat", "Various Artists" }, Page(browser, audio.AlbumArtist));
        }

        [Fact]
        public void SearcherFindsTracksByWordAndByTag()
        {
            Engine engine = iHost.StartScanned();
            var searcher = new Searcher(engine, engine.TagManager);

            // The word is matched without regard to case, so "purr" finds the track titled Purr.
            searcher.Search = "purr";
            Assert.Equal(new[] { "Purr" }, searcher.Cast<ViewableDatum>().Select(v => v.Find(engine.TagManager.Audio.Title)));

            // With Tag set to artist, "bob" is looked for in the artist tag and gives the single
            // track Yellow.
            searcher.Tag = "artist";
            searcher.Search = "bob";
            Assert.Equal(new[] { "Yellow" }, searcher.Cast<ViewableDatum>().Select(v => v.Find(engine.TagManager.Audio.Title)));
            Assert.Equal(new[] { "Yellow" }, new System.Collections.ArrayList(searcher).Cast<ViewableDatum>().Select(v => v.Find(engine.TagManager.Audio.Title)));
        }
    }
}
