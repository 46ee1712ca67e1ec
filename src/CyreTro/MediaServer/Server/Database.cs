/*
 * Declares the media database's error type, a helper that runs one unit of work in a transaction,
 * and the interfaces for reading and changing folders, items and tag values. Modify creates a
 * transaction, passes it to the caller's action, and commits only if the action returns normally.
 * A transaction offers every reader query plus the write operations.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class DatabaseException : Exception
    {
        /// <summary>
        /// Only this overload adds the "Database error: " prefix; the other passes the message
        /// through unchanged with the inner exception.
        /// </summary>
        public DatabaseException(string aMessage) : base("Database error: " + aMessage) {}
        public DatabaseException(string aMessage, Exception e) : base(aMessage, e) {}
    }

    public static class DatabaseExtensions
    {
        public static void Modify(this IDatabase aDatabase, Action<ITransaction> aAction)
        {
            ITransaction trans = aDatabase.CreateTransaction();

            try
            {
                aAction(trans);
            }
            catch
            {
                trans.Rollback();
                // A bare throw rethrows the action's exception with its original stack trace,
                // after the rollback.
                throw;
            }

            // Commit sits outside the try, so an exception thrown by Commit itself reaches the
            // caller without a Rollback call here.
            trans.Commit();
        }
    }

    public interface IDatabase : IDatabaseReader, IDisposable
    {
        ITransaction CreateTransaction();
    }

    public interface IDatabaseReader
    {
        IEnumerable<IFolder> AllFolders();
        IEnumerable<IFolder> FindFolders(IFolder aParent);
        IEnumerable<IItem> FindItems(ITag aTag);
        IItem FindItem(ITag aTag, string aValue);
        string FindValue(IItem aItem, ITag aTag);
        ISet Where(ISet aSet, ITag aTag, string aValue);
        ISet Match(ISet aSet, ITag aTag, string aValue);
        ISet Search(ISet aSet, string aValue);
        IEnumerable<IDatum> Evaluate(ISet aSet, ITag aTag);
        IEnumerable<IDatum> Enumerate(ISet aSet);
    }

    public interface IFolder
    {
        string Key { get; }
        string Name { get; }
        bool Removable { get; }
        string Hash { get; }
    }

    public interface ITransaction : IDatabaseReader
    {
        void AfterRollback(Action<IDatabaseReader> aAfterRollback);
        void Rollback();
        void Commit();
        IFolder AddFolder(IFolder aParent, string aName, bool aRemovable);
        void UpdateFolder(IFolder aFolder, string aHash);
        void RemoveFolder(IFolder aFolder);
        IItem CreateItem();
        void AddMetadatum(IItem aItem, ITag aTag, string aValue);
        void Remove(ISet aSet);
    }
}
