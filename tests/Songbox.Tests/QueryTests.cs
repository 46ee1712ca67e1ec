/*
 * LibraryEngine builds a temporary library: App/icon.png, five MP3 files tagged with TagLib in
 * three folders, and a WatchableThread whose errors land in Error. Start constructs and starts an
 * Engine over that folder. StartScanned also adds Music and polls until five titles answer.
 * Dispose stops any engine, disposes the thread and deletes the folder. QueryTests use it to check
 * album-artist sorting, persistence of browse-tree edits, the line-based query and browse TCP
 * ports, the text shell on its own port, and a BrowseNodeCacher that keeps going after a handler
 * throws. Wait is the shared polling helper that these tests and the HTTP and playlist tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyreTro.MediaServer;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    /// <summary>
    /// An engine over a temporary folder holding Music/First (album artist "The Band", tracks 2
    /// and 10), Music/Cat (one track) and Music/Mix (two artists, no album artist).
    /// </summary>
    internal sealed class LibraryEngine : IDisposable
    {
        /// <summary>
        /// Root holds App, Music and Data; Music is the folder the scan adds.
        /// </summary>
        public readonly string Root;
        public readonly string Music;
        public readonly WatchableThread Thread;
        /// <summary>
        /// Null until Start, and null again after Stop; Dispose checks this.
        /// </summary>
        public Engine Engine;
        /// <summary>
        /// Holds the last exception the thread reported, because each report overwrites the one
        /// before. Tests assert it stays null.
        /// </summary>
        public Exception Error;

        public LibraryEngine()
        {
            // A GUID in the folder name keeps each instance apart, even when test classes run side
            // by side.
            Root = Path.Combine(Path.GetTempPath(), "query-" + Guid.NewGuid().ToString("N"));
            Music = Path.Combine(Root, "Music");
            Directory.CreateDirectory(Path.Combine(Root, "App"));
            File.WriteAllBytes(Path.Combine(Root, "App", "icon.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            Track("First/a.mp3", "Blue Song", "The Band", "The Band", "First", 10, "Rock");
            Track("First/b.mp3", "Red Song", "The Band", "The Band", "First", 2, "Rock");
            Track("Cat/c.mp3", "Purr", "Cat", null, "Cat Album", 1, "Jazz");
            Track("Mix/d.mp3", "Green", "Ann", null, "Mix", 1, "Pop");
            Track("Mix/e.mp3", "Yellow", "Bob", null, "Mix", 2, "Pop");
            Thread = new WatchableThread(e => Error = e);
        }

        private void Track(string aName, string aTitle, string aArtist, string aAlbumArtist, string aAlbum, uint aTrack, string aGenre)
        {
            string path = Path.Combine(Music, aName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // 20 copies of this 417-byte buffer, with only its first four bytes set, come to 8340
            // bytes written before TagLib adds the tags.
            var frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x64;
            File.WriteAllBytes(path, Enumerable.Repeat(frame, 20).SelectMany(f => f).ToArray());

            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Title = aTitle;
                file.Tag.Performers = new[] { aArtist };
                // A null album artist writes an empty list, so Cat and Mix have no album artist.
                // Mix then has two different performers under one album.
                file.Tag.AlbumArtists = aAlbumArtist == null ? new string[0] : new[] { aAlbumArtist };
                file.Tag.Album = aAlbum;
                file.Tag.Track = aTrack;
                file.Tag.Genres = new[] { aGenre };
                file.Save();
            }
        }

        public Engine Start()
        {
            // The dispatcher a => a() runs each action at once on the calling thread. A new GUID
            // in the friendly name keeps each run distinct. Data lives under Root, so a second
            // Start on the same host reads what the first one saved.
            Engine = new Engine(Thread, a => a(), "file://" + Path.Combine(Root, "none.git"), "Songbox Tests", "http://localhost/",
                "Query " + Guid.NewGuid().ToString("N"), "http://localhost/", "http://localhost:1/", Path.Combine(Root, "Data"),
                Path.Combine(Root, "App"), Path.Combine(Root, "App", "icon.png"), Path.Combine(Root, "none.xml"));
            Engine.Start();
            return Engine;
        }

        /// <summary>
        /// Adds the music folder and waits until the library query answers all five tracks.
        /// </summary>
        public Engine StartScanned()
        {
            Start().Add(Music, false);
            // Polls the title list until it holds all five tracks.
            Wait(() => Engine.Query("server list title").Count() == 5);
            return Engine;
        }

        public void Stop()
        {
            Engine.Dispose();
            Engine = null;
        }

        /// <summary>
        /// Checks the condition up to 301 times with 100 ms between tries; after 300 failed sleeps,
        /// about 30 s, Assert.True fails the test.
        /// </summary>
        public static void Wait(Func<bool> aCondition)
        {
            for (int i = 0; !aCondition(); i++)
            {
                Assert.True(i < 300);
                System.Threading.Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Engine is null if Start never ran or Stop already did.
            if (Engine != null)
            {
                Stop();
            }

            // The thread is disposed after the engine, which was built on it, and before the
            // folder is deleted.
            Thread.Dispose();
            Directory.Delete(Root, true);
        }
    }

    public class QueryTests : IDisposable
    {
        private readonly LibraryEngine iHost = new LibraryEngine();

        public void Dispose()
        {
            iHost.Dispose();
        }

        private IEnumerable<string> AlbumArtists()
        {
            return iHost.Engine.Query("server list album.artist").Select(d => d.First(iHost.Engine.TagManager.Audio.AlbumArtist).Value);
        }

        [Fact]
        public void AlbumArtistsComeSortedWithTheLanguageAndVariousArtistsSettings()
        {
            Engine engine = iHost.StartScanned();

            // By default "The Band" sorts under B, ignoring the article. Cat gets its one
            // performer. Mix, with two performers, shows as "Various Artists" and sorts last.
            Assert.Equal(new[] { "The Band", "Cat", "Various Artists" }, AlbumArtists());

            // With articles counted, "The Band" moves after "Compilations". The new settings apply
            // asynchronously, so the list is polled until it matches.
            engine.SetIgnoreArticles(false);
            engine.SetVariousArtistsText("Compilations");
            LibraryEngine.Wait(() => AlbumArtists().SequenceEqual(new[] { "Cat", "Compilations", "The Band" }));

            // The Mix tracks are now found by the new text. Sorted by track, 1 comes before 2.
            var mix = engine.Query("server where album.artist = Compilations sort track");
            Assert.Equal(new[] { "Green", "Yellow" }, mix.Select(d => d.First(engine.TagManager.Audio.Title).Value));
        }

        [Fact]
        public void BrowseTreeEditsSurviveARestart()
        {
            Engine engine = iHost.Start();

            // A map that does not parse is rejected.
            Assert.False(engine.AddBrowseChild("Bad", "audio by nothing then"));
            Assert.True(engine.AddBrowseChild("Composer", "audio by composer then sort title"));
            // Composer was appended at index 5, after the five existing children, and moves to the
            // front.
            Assert.True(engine.MoveBrowseChild(5, 0));
            // Index 1 is now the child that was first before the move. After this only five
            // children are left, so index 9 is out of range.
            Assert.True(engine.RemoveBrowseChild(1));
            Assert.False(engine.RemoveBrowseChild(9));
            // Stopping and starting on the same Data folder makes the second engine read the saved
            // tree.
            iHost.Stop();

            engine = iHost.Start();
            IBrowseChild[] children = null;
            // BrowseTree is read on the watchable thread through Execute, not on the test thread.
            iHost.Thread.Execute(() => children = engine.BrowseTree.Values.ToArray());
            Assert.Equal(new[] { "Composer", "Album", "Genre", "Year", "Classical" }, children.Select(c => c.Name));
            Assert.Equal("audio by composer then sort title", children[0].Map.Serialise());
        }

        private static List<string> ReadUntilEmpty(StreamReader aReader)
        {
            var lines = new List<string>();

            // Each answer ends with an empty line; the lines before it are the answer.
            for (string line = aReader.ReadLine(); line != ""; line = aReader.ReadLine())
            {
                lines.Add(line);
            }

            return lines;
        }

        /// <summary>
        /// Skips the "changed" notices a browse connection may get at any time.
        /// </summary>
        private static string ReadAnswer(StreamReader aReader)
        {
            string line;

            // Browse connections may receive "changed" lines at any moment, so they are skipped
            // before the reply line.
            while ((line = aReader.ReadLine()) == "changed")
            {
            }

            return line;
        }

        [Fact]
        public void QueryAndBrowsePortsAnswerOverLoopback()
        {
            Engine engine = iHost.StartScanned();
            // A non-numeric port is refused. "0" is accepted, and the port chosen is read back
            // from QueryPort.
            Assert.False(engine.SetQueryPort("port"));
            Assert.True(engine.SetQueryPort("0"));
            Assert.True(engine.SetBrowsePort("0"));

            using (var client = new TcpClient("127.0.0.1", int.Parse(engine.QueryPort.Value)) { ReceiveTimeout = 30000 })
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
            {
                // Each answer line is tab-separated tag=value fields.
                writer.WriteLine("server where album.title = First sort track");
                var tracks = ReadUntilEmpty(reader);
                Assert.Equal(2, tracks.Count);
                // Track 2 sorts before track 10 numerically, so Red Song comes first; sorted as
                // text, "10" would come before "2".
                Assert.Contains("title=Red Song", tracks[0].Split('\t'));

                // No matches give just the closing empty line.
                writer.WriteLine("server where album.title = Nowhere");
                Assert.Empty(ReadUntilEmpty(reader));

                // A tag that does not exist gives one error line in place of results.
                writer.WriteLine("server list nothing");
                Assert.Equal(new[] { "error invalid request" }, ReadUntilEmpty(reader));
            }

            using (var client = new TcpClient("127.0.0.1", int.Parse(engine.BrowsePort.Value)) { ReceiveTimeout = 30000 })
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
            {
                // The reply to each move is "location" followed by the path, with tabs between the
                // parts. An unknown child gives "error" and leaves the position unchanged.
                writer.WriteLine("down Nowhere");
                Assert.Equal("error", ReadAnswer(reader));
                writer.WriteLine("down Artist");
                Assert.Equal("location\tArtist", ReadAnswer(reader));
                writer.WriteLine("down The Band");
                Assert.Equal("location\tArtist\tThe Band", ReadAnswer(reader));
                // "up 1" goes back one level, and "home" returns to the root with an empty path.
                writer.WriteLine("up 1");
                Assert.Equal("location\tArtist", ReadAnswer(reader));
                writer.WriteLine("home");
                Assert.Equal("location", ReadAnswer(reader));

                engine.AddBrowseChild("Composer", "audio by composer then sort title");
                // Adding a child pushes "changed" to the open connection. Each ReadLine can block
                // for up to the 30 s receive timeout.
                LibraryEngine.Wait(() => reader.ReadLine() == "changed");
                writer.WriteLine("down Composer");
                Assert.Equal("location\tComposer", ReadAnswer(reader));
            }
        }

        /// <summary>
        /// Starts the engine with its text shell on a free loopback port, and returns the port.
        /// </summary>
        private int StartWithShellOnAFreePort()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Directory.CreateDirectory(Path.Combine(iHost.Root, "Data", "Shell"));
            // The settings file is written before Start, so the shell listens on this port from
            // the start.
            File.WriteAllText(Path.Combine(iHost.Root, "Data", "Shell", "settings"), "port=" + port + "\n");
            iHost.Start();
            return port;
        }

        [Fact]
        public void ShellCommandsAnswerOverTheLoopbackListenerUntilInputEnds()
        {
            int port = StartWithShellOnAFreePort();

            using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 30000 })
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                writer.WriteLine("f add Music");
                // A relative path is refused with this message. Lines are read one by one until it
                // appears.
                LibraryEngine.Wait(() => reader.ReadLine() == "Relative path specified");
                writer.WriteLine("f add \"" + iHost.Music + "\"");
                writer.WriteLine("f show");
                // The folder list shows the absolute path that was just added.
                LibraryEngine.Wait(() => reader.ReadLine() == "Folder:       " + iHost.Music);

                // Closing the sending half ends the shell's input. ReadToEnd only returns once the
                // server closes its side, so a session that does not end would hang here.
                client.Client.Shutdown(SocketShutdown.Send);
                reader.ReadToEnd();
            }
        }

        [Fact]
        public void ShellAnswersAnUnknownSortCultureAndTakesTheNextCommand()
        {
            int port = StartWithShellOnAFreePort();

            using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 30000 })
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                // An unknown culture is answered with an error line. "help" follows so that its
                // output marks where the loop stops.
                writer.WriteLine("lang sort xx-nowhere");
                writer.WriteLine("help");
                var lines = new List<string>();

                for (string line = reader.ReadLine(); !line.StartsWith("Available commands: help"); line = reader.ReadLine())
                {
                    lines.Add(line);
                }

                Assert.Contains("Invalid culture specified", lines);
            }

            // The bad culture was answered on the connection and did not reach the thread's error
            // handler.
            Assert.Null(iHost.Error);
        }

        [Fact]
        public void ShellClientThatHangsUpMidAnswerEndsOnlyItsOwnSession()
        {
            int port = StartWithShellOnAFreePort();

            using (var client = new TcpClient("127.0.0.1", port))
            {
                // The client disconnects straight after sending a command, while the shell is
                // still answering it.
                new StreamWriter(client.GetStream()) { AutoFlush = true }.WriteLine("lang avail");
            }

            // A second session must still work after the first one ended, and no error may reach
            // the thread.
            using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 30000 })
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                writer.WriteLine("help");
                LibraryEngine.Wait(() => reader.ReadLine().StartsWith("Available commands: help"));
            }

            Assert.Null(iHost.Error);
        }

        private class FailingOnceQueryHandler : IQueryHandler
        {
            public int Calls;

            public IEnumerable<IDatum> Query(IRequest aRequest)
            {
                // The first call throws and every later call returns nothing. Calls is bumped
                // atomically because the test thread polls it.
                if (Interlocked.Increment(ref Calls) == 1)
                {
                    throw new InvalidOperationException();
                }
                return new IDatum[0];
            }
        }

        [Fact]
        public void BrowseNodeCacherGoesOnAfterAQueryFails()
        {
            var handler = new FailingOnceQueryHandler();
            var cacher = new BrowseNodeCacher(handler);
            IBrowseNode node = new TagManager().DeserialiseBrowseNode("audio by genre then");
            // The same node is queued twice; reaching a second call shows the cacher kept working
            // after the first call threw.
            cacher.Queue(node);
            cacher.Queue(node);
            LibraryEngine.Wait(() => handler.Calls == 2);
            // Disposed only after both calls, so neither queued node is still waiting.
            cacher.Dispose();
        }
    }
}
