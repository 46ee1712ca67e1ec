/*
 * Wraps a single SQLite connection as both the transaction object and the query reader for the
 * media database. BeginTransaction, Commit and Rollback send plain SQL statements. Callbacks
 * queued with AfterCommit or AfterRollback wait in two stacks until the transaction ends: one
 * stack is run, newest first, and the other is discarded. The query methods build SQL text, run it
 * on the shared connection and turn the rows into Folder, Item, Datum and Metadatum objects.
 * Set-based queries take their filter clause, delete statement and parameters from Set. Keys for
 * new rows come from the key dispenser, and database failures are rethrown wrapped in
 * DatabaseException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using System.Data.SQLite;

namespace CyreTro.MediaServer.Database.SQLite
{
    /// <summary>
    /// Every callback receives this same object as its IDatabaseReader, so a callback can query the
    /// connection it was registered on.
    /// </summary>
    internal class DatabaseConnection : ITransaction, IDatabaseReader
    {
        /// <summary>
        /// Filled by AfterRollback. PopAll drains it, so callbacks run in reverse order of
        /// registration. A successful commit clears it without running anything.
        /// </summary>
        private readonly Stack<Action<IDatabaseReader>> iRollbackStack = new Stack<Action<IDatabaseReader>>();
        /// <summary>
        /// Filled by AfterCommit. These callbacks run only after COMMIT succeeds; a rollback or a
        /// failed commit clears them unrun.
        /// </summary>
        private readonly Stack<Action<IDatabaseReader>> iCommitStack = new Stack<Action<IDatabaseReader>>();
        private readonly ITagManager iTagManager;

        private SQLiteConnection iConnection;
        /// <summary>
        /// Supplies the Key values for new folders, items and metadata, which are written into the
        /// INSERT text instead of letting SQLite assign them.
        /// </summary>
        private DatabaseKeyDispenser iKeyDispenser;

        /// <summary>
        /// The connection is stored as given and is not opened here. Dispose closes it, so this
        /// object owns it from now on.
        /// </summary>
        public DatabaseConnection(ITagManager aTagManager, SQLiteConnection aConnection,
                                  DatabaseKeyDispenser aKeyDispenser, Action<string> aLogFunction)
        {
            iTagManager = aTagManager;
            iConnection = aConnection;
            iKeyDispenser = aKeyDispenser;
        }

        /// <summary>
        /// IMMEDIATE takes SQLite's write lock when the transaction starts rather than at its first
        /// write, so a conflicting writer fails here, before any changes are made.
        /// </summary>
        public void BeginTransaction()
        {
            const string cmd = "BEGIN IMMEDIATE TRANSACTION;";

            using(var command = new SQLiteCommand(cmd, iConnection))
            {
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    throw new DatabaseException("Begin error", exception);
                }
            }
        }

        /// <summary>
        /// Exceptions are not wrapped here; Rollback and Commit each decide how to report them.
        /// </summary>
        private void ExecuteRollback()
        {
            const string cmd = "ROLLBACK TRANSACTION;";

            using(var command = new SQLiteCommand(cmd, iConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Once the ROLLBACK has run, pending commit callbacks are dropped and rollback callbacks
        /// run newest first. Every callback runs even if an earlier one throws, and their
        /// exceptions are then thrown together.
        /// </summary>
        public void Rollback()
        {
            try
            {
                ExecuteRollback();
            }
            catch (Exception exception)
            {
                // There's an impl problem and the rollback failed.
                // In this situation we should still clear our stacks.
                // Note that if ExecuteRollback throws, we likely have a malformed
                // database connection - unclear how to resolve this.
                var exceptions = new List<Exception>() { exception };

                iCommitStack.Clear();
                var cbs = PopAll(iRollbackStack);

                // The SQL failure stays first in the aggregate list, followed by any exceptions
                // from the callbacks.
                exceptions.AddRange(InvokeCallbacks(cbs));

                throw new DatabaseException("Rollback error", new AggregateException(exceptions));
            }

            iCommitStack.Clear();
            var callbacks = PopAll(iRollbackStack);

            // Make sure we do not consume exceptions from user callbacks.
            InvokeCallbacksAndRethrow(callbacks);
        }

        private void ExecuteCommit()
        {
            const string cmd = "COMMIT TRANSACTION;";

            using (var command = new SQLiteCommand(cmd, iConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A failed COMMIT is handled like a rollback: a ROLLBACK is attempted, commit callbacks
        /// are dropped and rollback callbacks run. Only SQLiteException is caught here, so other
        /// exception types propagate unwrapped and leave both stacks as they were.
        /// </summary>
        public void Commit()
        {
            try
            {
                ExecuteCommit();
            }
            catch (SQLiteException exception)
            {
                var exceptions = new List<Exception>() { exception };

                try
                {
                    // If this second statement also fails, its exception is added beside the
                    // commit error rather than replacing it.
                    ExecuteRollback();
                }
                catch (SQLiteException rbException)
                {
                    exceptions.Add(rbException);
                }

                iCommitStack.Clear();
                var cbs = PopAll(iRollbackStack);

                exceptions.AddRange(InvokeCallbacks(cbs));

                throw new DatabaseException("Commit error", new AggregateException(exceptions));
            }

            // Pending rollback callbacks are discarded because the transaction can no longer be
            // undone.
            iRollbackStack.Clear();
            var callbacks = PopAll(iCommitStack);

            // Make sure we do not consume exceptions from user callbacks.
            InvokeCallbacksAndRethrow(callbacks);
        }

        /// <summary>
        /// Empties the stack into a list in pop order. Pushing A, B, C gives [C, B, A]. Because the
        /// stack is empty before any callback runs, a callback that throws cannot be run a second
        /// time by a later Commit or Rollback.
        /// </summary>
        private IEnumerable<Action<IDatabaseReader>> PopAll(Stack<Action<IDatabaseReader>> aStack)
        {
            var callbacks = new List<Action<IDatabaseReader>>(aStack.Count);

            while (aStack.Count > 0)
            {
                callbacks.Add(aStack.Pop());
            }

            return callbacks;
        }

        /// <summary>
        /// Runs each callback with this connection as its reader and collects what they throw
        /// instead of stopping at the first failure. The returned list is empty when every callback
        /// succeeds.
        /// </summary>
        private List<Exception> InvokeCallbacks(IEnumerable<Action<IDatabaseReader>> aCallbacks)
        {
            var exceptions = new List<Exception>();

            foreach (var action in aCallbacks)
            {
                try
                {
                    action(this);
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
            }

            return exceptions;
        }

        /// <summary>
        /// Throws only after all callbacks have run, and only when at least one of them failed.
        /// </summary>
        private void InvokeCallbacksAndRethrow(IEnumerable<Action<IDatabaseReader>> aCallbacks)
        {
            var exceptions = InvokeCallbacks(aCallbacks);

            if (exceptions.Count > 0)
            {
                throw new DatabaseException(
                    "Exception while sending out database commit notification.",
                    new AggregateException(exceptions)
                );
            }
        }

        /// <summary>
        /// Nothing links a callback to a particular BeginTransaction. It waits for whichever Commit
        /// or Rollback on this connection comes next.
        /// </summary>
        public void AfterRollback(Action<IDatabaseReader> aRollbackAction)
        {
            iRollbackStack.Push(aRollbackAction);
        }

        public void AfterCommit(Action<IDatabaseReader> aCommitAction)
        {
            iCommitStack.Push(aCommitAction);
        }

        private void CheckTransaction(string aMessage)
        {
        }

        /// <summary>
        /// Columns 0 to 3 are read in the same order as the Folder constructor arguments. The rows
        /// are copied into a list so the result is still usable after the command is disposed.
        /// </summary>
        public IEnumerable<IFolder> AllFolders()
        {
            string cmd = string.Format("SELECT Key, Name, Removable, Hash FROM Folder;");

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                var folders = new List<IFolder>();

                SQLiteDataReader reader;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("FindFolders error", e);
                }

                while (reader.Read())
                {
                    folders.Add(
                        new Folder(reader.GetInt64(0), reader.GetString(1), reader.GetBoolean(2), reader.GetString(3))
                        );
                }

                reader.Close();

                return folders;
            }
        }

        /// <summary>
        /// Returns only the direct children of aParent, matched on the parent key that
        /// Folder.GetParentKey derives from it.
        /// </summary>
        public IEnumerable<IFolder> FindFolders(IFolder aParent)
        {
            long parentKey = Folder.GetParentKey(aParent);

            string cmd = string.Format("SELECT Key, Name, Removable, Hash FROM Folder WHERE Parent={0};", parentKey);

            using(SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                var folders = new List<IFolder>();

                SQLiteDataReader reader;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("FindFolders error", e);
                }

                while (reader.Read())
                {
                    folders.Add(
                        new Folder(reader.GetInt64(0), reader.GetString(1), reader.GetBoolean(2), reader.GetString(3))
                        );
                }

                reader.Close();

                return folders;
            }
        }

        /// <summary>
        /// The key is drawn from the dispenser before the INSERT runs. The name, the removable flag
        /// and the hash taken from the new Folder are bound as parameters, while the two numeric
        /// keys are formatted into the SQL text. The Folder returned is the same object whose
        /// values were inserted.
        /// </summary>
        public IFolder AddFolder(IFolder aParent, string aName, bool aRemovable)
        {
            CheckTransaction("AddFolder");

            long key = iKeyDispenser.GetNextKeyFolder();
            long parentKey = Folder.GetParentKey(aParent);

            IFolder folder = new Folder(key, aName, aRemovable);

            string cmd = string.Format("INSERT INTO Folder (Key, Parent, Name, Removable, Hash) VALUES ({0}, {1}, @name, @removable, @hash);", key, parentKey);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                command.Parameters.Add(new SQLiteParameter("@name", folder.Name));
                command.Parameters.Add(new SQLiteParameter("@removable", folder.Removable));
                command.Parameters.Add(new SQLiteParameter("@hash", folder.Hash));

                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("AddFolder error", e);
                }

                return folder;
            }
        }

        /// <summary>
        /// The row is updated before Folder.UpdateHash runs, so a failed UPDATE leaves the
        /// in-memory hash unchanged. An UPDATE that matches no row still changes the object's hash.
        /// </summary>
        public void UpdateFolder(IFolder aFolder, string aHash)
        {
            CheckTransaction("UpdateFolder");

            long folderKey = Folder.GetFolderKey(aFolder);

            string cmd = string.Format("UPDATE Folder SET Hash = @hash WHERE Key = {0};", folderKey);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                command.Parameters.Add(new SQLiteParameter("@hash", aHash));

                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("UpdateFolder error", e);
                }
            }

            Folder.UpdateHash(aFolder, aHash);
        }

        /// <summary>
        /// A DELETE that matches no row does not raise an error, so removing an already-removed
        /// folder succeeds.
        /// </summary>
        public void RemoveFolder(IFolder aFolder)
        {
            CheckTransaction("RemoveFolder");

            long folderKey = Folder.GetFolderKey(aFolder);

            string cmd = string.Format("DELETE FROM Folder WHERE Key = {0}", folderKey);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                try
                {
                    command.ExecuteNonQuery();
                }
                catch(Exception e)
                {
                    throw new DatabaseException("FolderRemove error", e);
                }
            }
        }

        /// <summary>
        /// Writes nothing to the database. It only reserves an item key; that key first reaches the
        /// database as the KeyItem of a metadatum in AddMetadatum.
        /// </summary>
        public IItem CreateItem()
        {
            CheckTransaction("CreateItem");

            return new Item(iKeyDispenser.GetNextKeyItem());
        }

        /// <summary>
        /// DISTINCT makes an item that holds several values for aTag appear only once.
        /// </summary>
        public IEnumerable<IItem> FindItems(ITag aTag)
        {
            string cmd = string.Format("SELECT DISTINCT KeyItem FROM Metadatum WHERE KeyTag={0};", aTag.Id);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                var items = new List<IItem>();

                SQLiteDataReader reader;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("FindItems error", e);
                }

                while (reader.Read())
                {
                    items.Add(new Item(reader.GetInt64(0)));
                }

                reader.Close();

                return items;
            }
        }

        /// <summary>
        /// Returns the first matching row's item, or null when none matches. If several items share
        /// the value, the one returned depends on SQLite's row order.
        /// </summary>
        public IItem FindItem(ITag aTag, string aValue)
        {
            string cmd = string.Format("SELECT KeyItem FROM Metadatum WHERE KeyTag={0} AND Value=@value;", aTag.Id);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                command.Parameters.Add(new SQLiteParameter("@value", aValue)); ;

                SQLiteDataReader reader;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("FindItem error", e);
                }

                if (!reader.Read())
                {
                    reader.Close();

                    return null;
                }

                Item item = new Item(reader.GetInt64(0));
                reader.Close();

                return item;
            }
        }

        /// <summary>
        /// Expects at most one value for the item and tag pair. No rows gives null, one row gives
        /// its value, and a second row throws. For example, an item holding the same tag twice
        /// fails here.
        /// </summary>
        public string FindValue(IItem aItem, ITag aTag)
        {
            Item item = aItem as Item;
            string cmd = string.Format("SELECT Value FROM Metadatum WHERE KeyTag={0} AND KeyItem={1};", aTag.Id, item.Key);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                SQLiteDataReader reader;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("FindValue error", e);
                }

                if (!reader.Read())
                {
                    reader.Close();

                    return null;
                }

                string value = reader.GetString(0);

                if (reader.Read())
                {
                    reader.Close();

                    throw new DatabaseException("FindValue multiple values");
                }

                reader.Close();

                return value;
            }
        }

        /// <summary>
        /// Searchable tags are written to the Fts table first and then to Metadatum. The metadatum
        /// key is drawn before either INSERT, so if the Fts insert throws, that key is used up
        /// without a Metadatum row.
        /// </summary>
        public void AddMetadatum(IItem aItem, ITag aTag, string aValue)
        {
            CheckTransaction("AddMetadatum");

            long key = iKeyDispenser.GetNextKeyMetadatum();
            Item item =  aItem as Item;

            if (aTag.IsSearchable)
            {
                string ftsCmd = string.Format("INSERT INTO Fts (KeyItem, KeyTag, Value) VALUES ({0}, {1}, @value);", item.Key, aTag.Id);

                using (SQLiteCommand command = new SQLiteCommand(ftsCmd, iConnection))
                {
                    command.Parameters.Add(new SQLiteParameter("@value", aValue));

                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        throw new DatabaseException("Error inserting into fts", e);
                    }
                }
            }

            string cmd = string.Format("INSERT INTO Metadatum (Key, KeyItem, KeyTag, Value) VALUES ({0}, {1}, {2}, @value);",
                key, item.Key, aTag.Id);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                command.Parameters.Add(new SQLiteParameter("@value", aValue));

                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    throw new DatabaseException("AddMetadatum error", e);
                }
            }
        }

        /// <summary>
        /// A null set stands for no filter and becomes a fresh Set. Any other ISet is cast with as,
        /// so an implementation other than Set becomes null.
        /// </summary>
        private Set GetSet(ISet aSet)
        {
            if (aSet == null)
            {
                return new Set();
            }
            else
            {
                return aSet as Set;
            }
        }

        /// <summary>
        /// Where, Search and Match all start from GetSet, so a null aSet begins from an unfiltered
        /// Set, and then pass the condition to the matching Set method.
        /// </summary>
        public ISet Where(ISet aSet, ITag aTag, string aValue)
        {
            Set set = GetSet(aSet);

            return set.Where(aTag, aValue);
        }

        public ISet Search(ISet aSet, string aValue)
        {
            Set set = GetSet(aSet);

            return set.Search(aValue);
        }

        public ISet Match(ISet aSet, ITag aTag, string aValue)
        {
            Set set = GetSet(aSet);

            return set.Match(aTag, aValue);
        }

        /// <summary>
        /// For a key tag, this keeps one Datum per enumerated item. Each Datum holds the metadata
        /// whose tag is aTag itself or whose tag name begins with aTag's name and a dot. The Datum
        /// takes aTag's realm instead of the Internal realm used by Enumerate. An item with no
        /// matching metadata still yields an empty Datum.
        /// </summary>
        internal IEnumerable<IDatum> EvaluateKey(ISet aSet, ITag aTag)
        {
            // Filter set to just take those Datum that are related to the relevant Item/s.
            // Enumerate the remaining Datum and translate their Metadata to a form that
            // just contains the appropriate value/s for the Tag.

            Set set = GetSet(aSet);

            var filteredSet = set.EvaluateKey(aTag);

            // The trailing dot limits the prefix match to names nested under the tag. For a tag
            // "artist", "artist.sort" matches but "artists" does not.
            var parentName = aTag.Name + ".";

            var data = new List<IDatum>();

            foreach(var datum in Enumerate(filteredSet))
            {

                var filtered = new Datum(aTag.Realm);

                foreach(var metadatum in datum.Metadata)
                {
                    if (metadatum.Tag == aTag || metadatum.Tag.Name.StartsWith(parentName))
                    {
                        filtered.Add(metadatum);
                    }
                }

                data.Add(filtered);
            }

            return (data);
        }

        /// <summary>
        /// For a non-key tag, returns one single-metadatum Datum per distinct value of aTag in the
        /// set, so two items with the same value give one Datum. The text from GetWhere is placed
        /// directly before "KeyTag =", so it must end in a form that lets that condition follow.
        /// </summary>
        public IEnumerable<IDatum> Evaluate(ISet aSet, ITag aTag)
        {
            if (aTag.IsKey)
            {
                return EvaluateKey(aSet, aTag);
            }

            Set set = GetSet(aSet);

            string extraWhere = set.GetWhere();
            string cmd = string.Format("SELECT DISTINCT Value FROM Metadatum {0} KeyTag = {1};", extraWhere, aTag.Id);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                set.AddParametersTo(command);

                var data = new List<IDatum>();

                try
                {
                    SQLiteDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        var datum = new Datum(aTag.Realm);
                        datum.Add(new Metadatum(aTag, reader.GetString(0)));

                        data.Add(datum);
                    }

                    reader.Close();

                    return data;
                }
                catch(Exception e)
                {
                    throw new DatabaseException("Evaluate error", e);
                }
            }
        }

        /// <summary>
        /// Returns one Datum per item, built by reading rows sorted by KeyItem and starting a new
        /// Datum each time the item key changes. For example, rows (item 5, tag A), (5, B), (7, A)
        /// give two Datums: {A, B} and {A}. Only tags with an id above MaxSystemTagId are read.
        /// </summary>
        public IEnumerable<IDatum> Enumerate(ISet aSet)
        {
            Set set = GetSet(aSet);

            string extraWhere = set.GetWhere();
            // Shouldn't actually need to restrict tag range except testing has indicated this may save us evaluating a few extra Item values.
            // It could cause problems if this operator was made public.
            string cmd = string.Format("SELECT Key, KeyTag, KeyItem, Value FROM Metadatum {0} KeyTag > {1} ORDER BY KeyItem;", extraWhere, iTagManager.MaxSystemTagId);

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                set.AddParametersTo(command);

                var data = new List<IDatum>();

                try
                {
                    SQLiteDataReader reader = command.ExecuteReader();

                    Item previousItem = null;
                    Datum datum = null;

                    while (reader.Read())
                    {
                        // The tag id is read as a 32-bit value and cast to uint for the tag
                        // manager's indexer.
                        long tagKey = reader.GetInt32(1);
                        long itemKey = reader.GetInt64(2);
                        string value = reader.GetString(3);

                        // SELECT returns rows ordered by KeyItem.  This ensures that Datum objects
                        // contain all their Metadatum.
                        if (previousItem == null || previousItem.Key != itemKey)
                        {
                            previousItem = new Item(itemKey);

                            if (datum != null)
                            {
                                data.Add(datum);
                            }

                            datum = new Datum(TagRealm.Internal);
                        }

                        ITag tag = iTagManager[(uint)tagKey];

                        datum.Add(new Metadatum(tag, value));

                    }

                    // The last item's Datum is only added here, after the loop. When there are no
                    // rows, datum stays null and the list is returned empty.
                    if (datum != null)
                    {
                        data.Add(datum);
                    }

                    reader.Close();

                    return data;
                }
                catch(Exception e)
                {
                    throw new DatabaseException("Enumerate error", e);
                }
            }
        }

        /// <summary>
        /// Both the statement text and its parameters come from the Set, so the set's filter alone
        /// decides which rows are deleted.
        /// </summary>
        public void Remove(ISet aSet)
        {
            CheckTransaction("Remove");

            Set set = GetSet(aSet);
            string cmd = set.GetDelete();

            using (SQLiteCommand command = new SQLiteCommand(cmd, iConnection))
            {
                set.AddParametersTo(command);

                try
                {
                    command.ExecuteNonQuery();
                }
                catch(Exception e)
                {
                    throw new DatabaseException("Remove error", e);
                }
            }
        }

        /// <summary>
        /// Close runs before Dispose, and a failure in either is wrapped. The callback stacks are
        /// left untouched, so pending callbacks are never run.
        /// </summary>
        public void Dispose()
        {
            try
            {
                iConnection.Close();
                iConnection.Dispose();
            }
            catch (Exception exception)
            {
                throw new DatabaseException("Dispose error", exception);
            }
        }
    }
}
