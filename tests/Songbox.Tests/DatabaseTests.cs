/*
 * Exercises the SQLite database directly, writing through Modify transactions and reading back
 * folders, items, filtered sets and per-value groupings. Each test works in its own temporary
 * directory, which Dispose removes. Open may be called more than once over that directory, so a
 * later instance sees what an earlier, disposed one stored. One test reaches the SQLite file
 * itself to set and read its schema version around a migration, and another checks the text form
 * of a Request.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using CyreTro.MediaServer;
using CyreTro.MediaServer.Database.SQLite;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// A new Guid per test instance keeps test runs from sharing a database file.
        /// </summary>
        private readonly string iRoot = Path.Combine(Path.GetTempPath(), "DatabaseTests-" + Guid.NewGuid().ToString("N"));
        private readonly TagManager iTags = new TagManager();

        private IDatabase Open()
        {
            // Log callbacks for the database and its migrations are no-ops, and every call builds
            // a fresh instance over the same root.
            return new DatabaseSQLite(iRoot, iTags, s => { }, new MigrationFactory(iTags, s => { }));
        }

        // Stores one track the way FolderAnalysedHandler does.
        private void AddTrack(ITransaction aTransaction, IFolder aFolder, string aAlbum, string aTitle, string aArtist, string aGenre)
        {
            // Each track gets seven metadata: the Realm and Folder system tags, which Enumerate
            // leaves out, and five audio tags, so every enumerated item shows five.
            var item = aTransaction.CreateItem();
            aTransaction.AddMetadatum(item, iTags.System.Realm, TagRealm.Server.ToString());
            aTransaction.AddMetadatum(item, iTags.System.Folder, aFolder.Key);
            aTransaction.AddMetadatum(item, iTags.Audio.Album, aAlbum);
            aTransaction.AddMetadatum(item, iTags.Audio.AlbumTitle, "Album " + aAlbum);
            aTransaction.AddMetadatum(item, iTags.Audio.Title, aTitle);
            aTransaction.AddMetadatum(item, iTags.Audio.Artist, aArtist);
            aTransaction.AddMetadatum(item, iTags.Audio["genre"], aGenre);
        }

        private IEnumerable<string> Titles(IDatabase aDatabase, ISet aSet)
        {
            // Titles are sorted so the assertions do not depend on the order the database returns
            // items; a null set stands for every item.
            return aDatabase.Enumerate(aSet).Select(d => d.First(iTags.Audio.Title).Value).OrderBy(t => t);
        }

        public void Dispose()
        {
            // The check covers a test such as RequestTextReadsBack that never opens a database, so
            // the directory is never created.
            if (Directory.Exists(iRoot))
            {
                Directory.Delete(iRoot, true);
            }
        }

        [Fact]
        public void StoresFoldersAndItemsAndAnswersQueries()
        {
            using (var db = Open())
            {
                db.Modify(tr =>
                {
                    // The /music folder has no parent; Band is its child and gets hash h1, which
                    // FindFolders(root) reports below.
                    var folder = tr.AddFolder(tr.AddFolder(null, "/music", false), "Band", false);
                    tr.UpdateFolder(folder, "h1");
                    AddTrack(tr, folder, "100", "Blue Sky", "Band", "Rock");
                    AddTrack(tr, folder, "100", "Red Sun", "Band", "Rock");
                    AddTrack(tr, folder, "101", "Green", "Other Blue", "Jazz");
                });

                var root = db.FindFolders(null).Single();
                Assert.Equal("/music", root.Name);
                Assert.Equal("h1", db.FindFolders(root).Single().Hash);

                // Each item once, without its system tags.
                var all = db.Enumerate(null).ToList();
                Assert.Equal(3, all.Count);
                Assert.All(all, d => Assert.Equal(5, d.Metadata.Count()));

                // Where keeps the two Rock items, and Match narrows them to titles containing
                // "blue" regardless of case, leaving Blue Sky. Search over the whole Server realm
                // looks across tags, so Green is found through its artist "Other Blue".
                var rock = db.Where(null, iTags.Audio["genre"], "Rock");
                Assert.Equal(new[] { "Blue Sky", "Red Sun" }, Titles(db, rock));
                Assert.Equal(new[] { "Blue Sky" }, Titles(db, db.Match(rock, iTags.Audio.Title, "blue")));
                Assert.Equal(new[] { "Blue Sky", "Green" }, Titles(db, db.Search(db.Where(null, iTags.System.Realm, "Server"), "blue")));

                // A key tag gives one datum per value with the album's own tags only.
                var albums = db.Evaluate(null, iTags.Audio.Album).ToList();
                // Albums 100 and 101 each give one datum carrying Album and AlbumTitle, the two
                // album tags AddTrack writes.
                Assert.Equal(new[] { "100", "101" }, albums.Select(d => d.First(iTags.Audio.Album).Value).OrderBy(v => v));
                Assert.All(albums, d => Assert.Equal(2, d.Metadata.Count()));
                // Genre groups into one datum per distinct value that carries only that value, so
                // the three tracks give Jazz and Rock.
                Assert.Equal(new[] { "Jazz", "Rock" }, db.Evaluate(null, iTags.Audio["genre"]).Select(d => d.Metadata.Single().Value).OrderBy(v => v));
            }
        }

        [Fact]
        public void RolledBackModifyLeavesNothing()
        {
            using (var db = Open())
            {
                // The exception thrown inside the transaction comes back out of Modify, and
                // neither the folder nor the track written before it is kept.
                Assert.Throws<InvalidOperationException>(() => db.Modify(tr =>
                {
                    AddTrack(tr, tr.AddFolder(null, "/music", false), "100", "Blue", "Band", "Rock");
                    throw new InvalidOperationException();
                }));

                Assert.Empty(db.AllFolders());
                Assert.Empty(db.Enumerate(null));

                // The writer is free again.
                db.Modify(tr => tr.AddFolder(null, "/other", false));
                Assert.Single(db.AllFolders());
            }
        }

        [Fact]
        public void ReopenedDatabaseKeepsDataAndForgetsRemovedItems()
        {
            using (var db = Open())
            {
                db.Modify(tr =>
                {
                    var root = tr.AddFolder(null, "/music", false);
                    AddTrack(tr, tr.AddFolder(root, "Kept", false), "100", "Kept", "Band", "Rock");
                    AddTrack(tr, tr.AddFolder(root, "Old", false), "101", "Blue", "Band", "Rock");
                });

                var old = db.AllFolders().Single(f => f.Name == "Old");
                // Removes the items whose Folder tag holds the Old folder's key; leaving the using
                // block disposes this instance, so the next Open reads the stored file.
                db.Modify(tr => tr.Remove(tr.Where(null, iTags.System.Folder, old.Key)));
            }

            using (var db = Open())
            {
                Assert.Equal(new[] { "Kept" }, Titles(db, null));

                // The new item takes the removed item's key but none of its search text.
                db.Modify(tr => AddTrack(tr, tr.FindFolders(null).Single(), "102", "Fresh", "Someone", "Pop"));
                Assert.Empty(db.Enumerate(db.Search(null, "blue")));
                Assert.Equal(new[] { "Fresh", "Kept" }, Titles(db, null));
            }
        }

        [Fact]
        public void RequestTextReadsBack()
        {
            var request = new Request(TagRealm.Server);
            // The value holds quotes and backslashes, so the round trip checks that they are
            // escaped in the text and restored exactly when read.
            request.AddWhere(iTags.Audio["genre"], "Rock \"n\" \\Roll");
            request.AddSearch("blue sky");
            request.SetList(iTags.Audio.Album);
            request.AddSort(iTags.Audio.AlbumTitle);

            var text = request.Serialise();
            var read = iTags.DeserialiseRequest(text);

            Assert.Equal("Rock \"n\" \\Roll", read.Filters.First().Value);
            // Serialising the parsed request gives back the same text, so the text form stays
            // stable through a read.
            Assert.Equal(text, read.Serialise());
            // An unknown tag name makes parsing give null rather than a request.
            Assert.Null(iTags.DeserialiseRequest("server where nosuchtag = x"));
        }

        [Fact]
        public void VersionZeroDatabaseIsMigrated()
        {
            using (var db = Open())
            {
                db.Modify(tr =>
                {
                    var folder = tr.AddFolder(null, "/music", false);

                    // Album keys are written out of numeric order to show how the migration
                    // renumbers them.
                    foreach (var album in new[] { "300", "5", "101", "7" })
                    {
                        AddTrack(tr, folder, album, "t" + album, "Band", "Rock");
                    }
                });
            }

            var connectionString = "Data Source=" + Path.Combine(iRoot, "Database", "Database.SQLite");
            // Opens a separate connection for each statement, and it is run only while no
            // DatabaseSQLite instance is open on the file.
            Func<string, object> run = (sql) =>
            {
                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        return command.ExecuteScalar();
                    }
                }
            };

            // Marks the file as schema version zero, so the next Open runs the migration.
            run("PRAGMA user_version = 0;");

            using (var db = Open())
            {
                var albums = db.Enumerate(null).ToDictionary(d => d.First(iTags.Audio.Title).Value, d => d.First(iTags.Audio.Album).Value);
                // Keys are renumbered from 100 in the numeric order of the old values: 5 becomes
                // 100, 7 becomes 101, 101 becomes 102 and 300 becomes 103.
                Assert.Equal(new[] { "100", "101", "102", "103" }, new[] { albums["t5"], albums["t7"], albums["t101"], albums["t300"] });
            }

            // After the migration the schema version recorded in the file is 1.
            Assert.Equal(1L, Convert.ToInt64(run("PRAGMA user_version;")));
        }
    }
}
