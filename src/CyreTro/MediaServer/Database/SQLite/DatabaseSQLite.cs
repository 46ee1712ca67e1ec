/*
 * Opens or creates an SQLite media database in a "Database" folder under the data root, then
 * serves queries and transactions from it. The constructor first deletes the folder if a
 * "PoisonPill" marker is present. On first run it builds the schema; otherwise it applies a
 * migration chosen by the stored user_version. It then seeds a key dispenser that is shared by a
 * read-write connection and a read-only connection. Both connections go into a reader-writer
 * manager: query methods run through its Read, and CreateTransaction checks out its writer.
 * SQLiteQueryHelper runs single commands and either rethrows errors or hands them to a
 * caller-supplied handler.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using CyreTro.Os.App;
using CyreTro.MediaServer.Server;

namespace CyreTro.MediaServer.Database.SQLite
{
    public class DatabaseSQLite : IDatabase
    {
        /// <summary>
        /// Folder rows hold their own key, the key of their parent, a name, a removable flag and a
        /// hash string.
        /// </summary>
        private const string kCreateFolder =
            "CREATE TABLE Folder(" +
            "Key INTEGER PRIMARY KEY, " +
            "Parent INTEGER, " +
            "Name TEXT, " +
            "Removable BOOLEAN, " +
            "Hash TEXT);";

        /// <summary>
        /// Orders folders by parent, then name, so a folder's children can be found without
        /// scanning the table.
        /// </summary>
        private const string kCreateFolderByParent =
            "CREATE INDEX FolderByParent ON Folder (Parent, Name);";

        /// <summary>
        /// Each Metadatum row ties one item key and one tag key to a text value. Items have no
        /// table of their own; item keys exist only in KeyItem.
        /// </summary>
        private const string kCreateMetadatum =
            "CREATE TABLE Metadatum(" +
            "Key INTEGER PRIMARY KEY, " +
            "KeyItem INTEGER, " +
            "KeyTag INTEGER, " +
            "Value TEXT);";

        private const string kCreateMetadatumByItemTag =
            "CREATE INDEX MetadatumByItemTag ON Metadatum (KeyItem, KeyTag);";

        /// <summary>
        /// Supports finding items by the value of a tag, the reverse of the item-and-tag index
        /// above.
        /// </summary>
        private const string kCreateMetadatumByTagValue =
            "CREATE INDEX MetadatumByTagValue ON Metadatum (KeyTag, Value);";

        /// <summary>
        /// The fts4 full-text table holds the same item, tag and value columns for text search.
        /// </summary>
        private const string kCreateFts =
            "CREATE VIRTUAL TABLE Fts USING fts4(KeyItem INTEGER, KeyTag INTEGER, Value TEXT);";
                                            
        private readonly String iDataRoot;
        private readonly ITagManager iTagManager;
        /// <summary>
        /// True when the database file did not exist before the setup connection opened it.
        /// </summary>
        private readonly bool iFirstTime;
        /// <summary>
        /// The setup connection, kept open after the schema work and used as the manager's single
        /// writer.
        /// </summary>
        private readonly DatabaseConnection iUnsynchronizedTransactionConnection;
        private readonly DatabaseConnection iUnsynchronizedQueryConnection;
        private ReaderWriterManager<DatabaseConnection, DatabaseConnection> iReaderWriterManager;
       

        /// <summary>
        /// Deletes the whole database folder and everything in it. Does nothing if the folder does
        /// not exist.
        /// </summary>
        public static void PurgeDatabase(String aDataRoot)
        {
            string databaseRoot = System.IO.Path.Combine(aDataRoot, "Database");
            if (System.IO.Directory.Exists(databaseRoot))
            {
                System.IO.Directory.Delete(databaseRoot, true);
            }
        }

        /// <summary>
        /// Writes an empty marker file so the next constructor call purges the database.
        /// File.Create throws if the database folder does not exist.
        /// </summary>
        public static void PoisonDatabase(String aDataRoot)
        {
            string databaseRoot = System.IO.Path.Combine(aDataRoot, "Database");
            System.IO.File.Create(System.IO.Path.Combine(databaseRoot, "PoisonPill")).Dispose();
        }
        
        public DatabaseSQLite(String aDataRoot, ITagManager aTagManager, Action<String> aLogFunction,
            MigrationFactory aMigrationFactory)
        {
            iDataRoot = System.IO.Path.Combine(aDataRoot, "Database");
            // The marker is checked before the folder is created, so a purge leaves no database
            // file and the first-run branch below rebuilds everything.
            if (System.IO.File.Exists(System.IO.Path.Combine(iDataRoot, "PoisonPill")))
            {
                PurgeDatabase(aDataRoot);
            }
            if (!System.IO.Directory.Exists(iDataRoot))
            {
                System.IO.Directory.CreateDirectory(iDataRoot);
            }
            iTagManager = aTagManager;
            string databasePath = System.IO.Path.Combine(iDataRoot, "Database.SQLite");
            // Must be read before Open, which creates a missing file.
            iFirstTime = !System.IO.File.Exists(databasePath);

            string connectionString = string.Format("Data Source={0}", databasePath);

            var setupConnection = new SQLiteConnection(connectionString);
            setupConnection.Open();

            var setupQueryHelper = new SQLiteQueryHelper(setupConnection);

            PerformStartupDiagnostics(aLogFunction, setupQueryHelper);

            // FULL synchronous mode has SQLite sync to disk at each critical write.
            setupQueryHelper.ExecuteNonQuery("PRAGMA synchronous = FULL;", NoParams,
                ex => { throw new DatabaseException("Database error", ex); });
            // A new file reports 0. The value is used only on the migration branch.
            int userVersion = Convert.ToInt32(
                setupQueryHelper.ExecuteScalar("PRAGMA user_version;", null,
                    ex => { throw new DatabaseException("Database error", ex); }
                ));

            DatabaseKeyDispenser keyDispenser;

            if (iFirstTime)
            {
                Create(setupQueryHelper, kCreateFolder);
                Create(setupQueryHelper, kCreateFolderByParent);
                Create(setupQueryHelper, kCreateMetadatum);
                Create(setupQueryHelper, kCreateMetadatumByItemTag);
                Create(setupQueryHelper, kCreateMetadatumByTagValue);
                Create(setupQueryHelper, kCreateFts);

                // An empty database starts every folder, item and metadatum key at 1.
                keyDispenser = new DatabaseKeyDispenser(1, 1, 1);
                setupQueryHelper.ExecuteScalar("PRAGMA user_version = 1;", null,
                    ex => { throw new DatabaseException("Database error", ex); } );
            }
            else
            {
                // The migration runs before the key scan, so the next keys reflect the migrated
                // rows.
                IDatabaseMigration migration = aMigrationFactory.GetMigration(userVersion);
                migration.Apply(setupConnection);

                // Each next key is the column's maximum plus 1, or 1 for an empty table. For
                // example, folder keys up to 41 give 42.
                long nextFolderKey = FindNextKey(setupQueryHelper, "Key", "Folder");
                long nextItemKey = FindNextKey(setupQueryHelper, "KeyItem", "Metadatum");
                long nextMetadatumKey = FindNextKey(setupQueryHelper, "Key", "Metadatum");

                keyDispenser = new DatabaseKeyDispenser(nextFolderKey, nextItemKey, nextMetadatumKey);
            }

            iUnsynchronizedTransactionConnection = new DatabaseConnection(iTagManager, setupConnection,
                keyDispenser, aLogFunction);

            // The second connection is read-only but shares the key dispenser, so both connections
            // hand out keys from one sequence.
            var queryConnection = new SQLiteConnection(connectionString + ";Read Only=True");
            queryConnection.Open();
            iUnsynchronizedQueryConnection = new DatabaseConnection(iTagManager, queryConnection, keyDispenser, aLogFunction);
            // One writer and a single-element reader array.
            iReaderWriterManager = new ReaderWriterManager<DatabaseConnection, DatabaseConnection>(
                iUnsynchronizedTransactionConnection, new DatabaseConnection[] { iUnsynchronizedQueryConnection });
        }

        /// <summary>
        /// Logs the SQLite compile options and library version. Handlers that return null turn a
        /// failure into a log line, so diagnostics never stop startup.
        /// </summary>
        private static void PerformStartupDiagnostics(Action<string> aLogFunction, SQLiteQueryHelper aQueryHelper)
        {
            var compileOptions = aQueryHelper.ExecuteReader(
                "PRAGMA compile_options;", NoParams, x => x.GetString(0), x => null);
            if (compileOptions == null)
            {
                aLogFunction("Failed to check SQLite compile options");
            }
            else
            {
                aLogFunction(string.Format("SQLite compile options:\n    {0}", string.Join("\n    ", compileOptions)));
            }
            var version = aQueryHelper.ExecuteScalar(
                "SELECT sqlite_version();", NoParams, x => null) as string;
            if (version == null)
            {
                aLogFunction("Failed to check SQLite version");
                return;
            }
            aLogFunction(string.Format("SQLite version: {0}", version));
        }

        private static void Create(SQLiteQueryHelper aQueryHelper, string aSqlCommand)
        {
            aQueryHelper.ExecuteNonQuery(aSqlCommand, NoParams,
                ex => { throw new DatabaseException("Failed to create table.", ex); });
        }

        /// <summary>
        /// The column and table names are formatted straight into the SQL text; the callers pass
        /// only fixed names. MAX yields exactly one row, so Single holds. A NULL maximum (empty
        /// table) or a query error both give 1.
        /// </summary>
        private long FindNextKey(SQLiteQueryHelper aQueryHelper, string aColumn, string aTable)
        {
            string query = string.Format("SELECT MAX({0}) FROM {1};", aColumn, aTable);
            return aQueryHelper.ExecuteReader(query, NoParams,
                reader => reader.IsDBNull(0) ? 1L : reader.GetInt64(0) + 1L, ex => new[] { 1L }).Single();
        }

        /// <summary>
        /// The writer is released only from the commit and rollback callbacks. A transaction that
        /// is never committed or rolled back keeps the writer checked out.
        /// </summary>
        public ITransaction CreateTransaction()
        {
            var connection = iReaderWriterManager.CheckoutWriter();
            connection.BeginTransaction();
            connection.AfterRollback(x => iReaderWriterManager.ReleaseWriter());
            connection.AfterCommit(x => iReaderWriterManager.ReleaseWriter());
            return connection;
        }

        /// <summary>
        /// Closes both connections; the reader-writer manager itself is not disposed.
        /// </summary>
        public void Dispose()
        {
            iUnsynchronizedTransactionConnection.Dispose();
            iUnsynchronizedQueryConnection.Dispose();
        }

        /// <summary>
        /// Each query method forwards to the same-named method on a connection obtained through the
        /// manager's Read.
        /// </summary>
        public IEnumerable<IFolder> AllFolders()
        {
            return iReaderWriterManager.Read(r => r.AllFolders());
        }

        public IEnumerable<IFolder> FindFolders(IFolder aParent)
        {
            return iReaderWriterManager.Read(r => r.FindFolders(aParent));
        }
 
        public IEnumerable<IItem> FindItems(ITag aTag)
        {
            return iReaderWriterManager.Read(r => r.FindItems(aTag));
        }

        public IItem FindItem(ITag aTag, String aValue)
        {
            return iReaderWriterManager.Read(r => r.FindItem(aTag, aValue));
        }

        public String FindValue(IItem aItem, ITag aTag)
        {
            return iReaderWriterManager.Read(r => r.FindValue(aItem, aTag));
        }

        public ISet Where(ISet aSet, ITag aTag, String aValue)
        {
            return iReaderWriterManager.Read(r => r.Where(aSet, aTag, aValue));
        }

        public ISet Match(ISet aSet, ITag aTag, String aValue)
        {
            return iReaderWriterManager.Read(r => r.Match(aSet, aTag, aValue));
        }

        public ISet Search(ISet aSet, String aValue)
        {
            return iReaderWriterManager.Read(r => r.Search(aSet, aValue));
        }

        public IEnumerable<IDatum> Evaluate(ISet aSet, ITag aTag)
        {
            return iReaderWriterManager.Read(r => r.Evaluate(aSet, aTag));
        }

        public IEnumerable<IDatum> Enumerate(ISet aSet)
        {
            return iReaderWriterManager.Read(r => r.Enumerate(aSet));
        }

        /// <summary>
        /// A shared empty parameter list for commands that take no parameters.
        /// </summary>
        private static readonly SQLiteParameter[] NoParams = new SQLiteParameter[0];
    }

    /// <summary>
    /// Runs one SQL command at a time on a connection it does not own or dispose. Every method adds
    /// the given parameters, then on failure rethrows when no handler is given, or otherwise uses
    /// the handler.
    /// </summary>
    public class SQLiteQueryHelper
    {
        private readonly SQLiteConnection iConnection;

        public SQLiteQueryHelper(SQLiteConnection aConnection)
        {
            iConnection = aConnection;
        }

        /// <summary>
        /// Only the ExecuteReader call is guarded; errors thrown while reading rows or inside
        /// aReadRow propagate. Rows are copied into a list, so the reader is closed before the
        /// caller enumerates.
        /// </summary>
        public IEnumerable<T> ExecuteReader<T>(string aSqlText, IEnumerable<SQLiteParameter> aParameters, 
            Func<SQLiteDataReader, T> aReadRow, Func<Exception, IEnumerable<T>> aOnException)
        {
            using (var command = new SQLiteCommand(aSqlText, iConnection))
            {
                if (aParameters != null)
                {
                    foreach (var parameter in aParameters)
                    {
                        command.Parameters.Add(parameter);
                    }
                }
                SQLiteDataReader reader;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (Exception ex)
                {
                    if (aOnException == null)
                    {
                        throw;
                    }
                    return aOnException(ex);
                }
                var entities = new List<T>();
                using (reader)
                {
                    while (reader.Read())
                    {
                        entities.Add(aReadRow(reader));
                    }
                }
                return entities;
            }
        }

        /// <summary>
        /// No value comes back, so a handler can only log or throw; the constructor's handlers
        /// throw DatabaseException.
        /// </summary>
        public void ExecuteNonQuery(string aSqlText, IEnumerable<SQLiteParameter> aParameters, Action<Exception> aOnException)
        {
            using (var command = new SQLiteCommand(aSqlText, iConnection))
            {
                if (aParameters != null)
                {
                    foreach (var parameter in aParameters)
                    {
                        command.Parameters.Add(parameter);
                    }
                }
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    if (aOnException == null)
                    {
                        throw;
                    }
                    aOnException(ex);
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or the handler's value on error. The startup
        /// diagnostics rely on a handler returning null.
        /// </summary>
        public object ExecuteScalar(string aSqlText, IEnumerable<SQLiteParameter> aParameters, Func<Exception, object> aOnException)
        {
            using (var command = new SQLiteCommand(aSqlText, iConnection))
            {
                if (aParameters != null)
                {
                    foreach (var parameter in aParameters)
                    {
                        command.Parameters.Add(parameter);
                    }
                }
                try
                {
                    return command.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    if (aOnException == null)
                    {
                        throw;
                    }
                    return aOnException(ex);
                }
            }
        }
    }
}
