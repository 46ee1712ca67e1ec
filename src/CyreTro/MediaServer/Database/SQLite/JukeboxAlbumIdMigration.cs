/*
 * Renumbers the album ids stored as Metadatum values under the album tag so that they run
 * consecutively from a given minimum, taking the database from version 0 to version 1. Apply opens
 * a transaction and reads the distinct ids in numeric order. It splits them at the first id that
 * lies above its new id and hands the two parts to RenumberBackwards and RenumberForwards. Both
 * drive one reusable UpdateCommand through RenumberAlbumId. Every failure is rethrown through the
 * shared wrap function as a DatabaseException, and after the commit the SQLite user_version is set
 * to 1.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

using CyreTro.MediaServer.Server;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Database.SQLite
{
    public class JukeboxAlbumIdMigration : IDatabaseMigration
    {
        private readonly ITagManager iTagManager;
        /// <summary>
        /// Lowest id handed out: the smallest old id becomes this value, the next one this plus
        /// one, and so on.
        /// </summary>
        private readonly int iMinAlbumId;
        private readonly Action<string> iLogAction;

        public JukeboxAlbumIdMigration(ITagManager aTagManager, int aMinAlbumId, Action<string> aLogAction)
        {
            iTagManager = aTagManager;
            iLogAction = aLogAction;
            iMinAlbumId = aMinAlbumId;
        }

        public int InputVersion
        {
            get { return 0; }
        }

        public int OutputVersion
        {
            get { return 1; }
        }

        public void Apply(SQLiteConnection aConnection)
        {
            iLogAction("Renumbering album IDs");
            var queryHelper = new SQLiteQueryHelper(aConnection);

            //If an unhandled exception is thrown in a transaction, the DatabaseException
            //will kill the cyvenor. This will force the user to check the log.
            Func<Exception, Exception> wrap = exception =>
                                              new DatabaseException("Failed to migrate database",
                                                                    exception);

            //Prepare to update the Album Metadatum
            var updateAlbum = new UpdateCommand(aConnection, iTagManager.Audio.Album);

            //Begin a transactions.
            queryHelper.ExecuteNonQuery("BEGIN TRANSACTION;",
                                        new SQLiteParameter[]
                                            {
                                            },
                                        exception =>
                                            {throw wrap(exception);});

            //Get the list of albums, sorted by their (current) id
            var albumIds = queryHelper.ExecuteReader("SELECT DISTINCT Value from Metadatum WHERE KeyTag = @tagAlbum ORDER BY CAST(Value as INTEGER);",
                                                     new[]
                                                         {
                                                             new SQLiteParameter("tagAlbum", iTagManager.Audio.Album.Id)
                                                         },
                                                     reader => Int64.Parse(reader.GetString(0)),
                                                     exception => {throw wrap(exception);}).ToList();

            // An empty list gives a start index of 0, and neither renumbering pass runs a step.
            iLogAction(string.Format("{0} albums will be renumbered", albumIds.Count));

            //Count the leading albums whose ids are not above the id they will be given
            Int64 nextAlbum = iMinAlbumId;

            // Counts the leading ids that move up or stay put. With minimum 100 and old ids 5, 50,
            // 300, 400, the checks 100 >= 5 and 101 >= 50 hold and 102 >= 300 fails, so startIndex
            // is 2: 5 and 50 become 100 and 101, while 300 and 400 become 102 and 103. Distinct
            // sorted ids grow by at least one per step and new ids by exactly one, so once an old
            // id lies above its new id, every later one does too.
            var startIndex = albumIds.TakeWhile(albumId =>
                                                nextAlbum++ >= albumId)
                .Count();

            //Update albums from 0 to startIndex going backwards
            //(This ensures that we don't renumber an id to another that already exists)
            RenumberBackwards(updateAlbum, albumIds, 0, startIndex, iMinAlbumId, wrap);

            //Update albums from startIndex to the end going forwards
            RenumberForwards(updateAlbum, albumIds, startIndex, albumIds.Count - startIndex, iMinAlbumId + startIndex, wrap);

            //End the transaction.
            queryHelper.ExecuteNonQuery("COMMIT TRANSACTION;",
                                        new SQLiteParameter[]
                                            {
                                            },
                                        exception =>
                                            {throw wrap(exception);});

            // Records in the SQLite file header the version this migration outputs; it runs after
            // the commit, outside the transaction.
            queryHelper.ExecuteNonQuery("PRAGMA user_version = 1;",
                                        new SQLiteParameter[]
                                            {
                                            },
                                        exception =>
                                            {throw wrap(exception);});

            iLogAction("Finished renumbering album IDs");
        }

        /// <summary>
        /// Walks the range from its last entry down. Ids here only move up or stay, so the highest
        /// one moves first into a value no remaining old id holds. With minimum 100 and ids 99 and
        /// 100, it sets 100 to 101 and then 99 to 100. Going forwards would first merge 99 into the
        /// existing 100. A zero count runs no step.
        /// </summary>
        private static void RenumberBackwards(UpdateCommand aUpdateCommand, List<Int64> aOldAlbumIds, int aStartIndex, int aCount, Int64 aNewStartId, Func<Exception, Exception> aExceptionWrapper)
        {
            int oldIndex = aStartIndex + aCount - 1;
            long newId = aNewStartId + aCount - 1;

            while (oldIndex >= aStartIndex)
            {
                RenumberAlbumId(aUpdateCommand, aOldAlbumIds[oldIndex], newId, aExceptionWrapper);

                oldIndex--;
                newId--;
            }
        }

        /// <summary>
        /// Walks the range from its first entry up. Ids here only move down, so each one lands on a
        /// value the previous step has already vacated: with minimum 100, ids 101 and 102 become
        /// 100 and then 101. A zero count runs no step.
        /// </summary>
        private static void RenumberForwards(UpdateCommand aUpdateCommand, List<Int64> aOldAlbumIds, int aStartIndex, int aCount, long aNewStartId, Func<Exception, Exception> aExceptionWrapper)
        {
            int oldIndex = aStartIndex;
            long newId = aNewStartId;

            while (oldIndex != aStartIndex + aCount)
            {
                RenumberAlbumId(aUpdateCommand, aOldAlbumIds[oldIndex], newId, aExceptionWrapper);

                oldIndex++;
                newId++;
            }
        }

        /// <summary>
        /// Sends update failures through the same wrapper as the query helper errors, so every
        /// failure surfaces as the same DatabaseException.
        /// </summary>
        private static void RenumberAlbumId(UpdateCommand aUpdateCommand, Int64 aOldId, Int64 aNewId, Func<Exception, Exception> aExceptionWrapper)
        {
            try
            {
                aUpdateCommand.Execute(aOldId, aNewId);
            }
            catch (Exception exception)
            {
                throw aExceptionWrapper(exception);
            }
        }

        /// <summary>
        /// Builds one parameterised UPDATE and reuses it for every album; only the old and new id
        /// values change between calls.
        /// </summary>
        private class UpdateCommand
        {
            private readonly SQLiteCommand iUpdateCommand = new SQLiteCommand("UPDATE Metadatum SET Value = @newAlbumId WHERE KeyTag = @tagAlbum AND Value = @oldAlbumId;");
            private readonly SQLiteParameter iTagAlbum = new SQLiteParameter("tagAlbum");
            private readonly SQLiteParameter iOldAlbumId = new SQLiteParameter("oldAlbumId");
            private readonly SQLiteParameter iNewAlbumId = new SQLiteParameter("newAlbumId");

            public UpdateCommand(SQLiteConnection aConnection, ITag aTagAlbum)
            {
                iUpdateCommand.Connection = aConnection;
                iUpdateCommand.Parameters.Add(iTagAlbum);
                iUpdateCommand.Parameters.Add(iOldAlbumId);
                iUpdateCommand.Parameters.Add(iNewAlbumId);

                // The album tag id is fixed for the life of the command.
                iTagAlbum.Value = aTagAlbum.Id;
            }

            public void Execute(Int64 aOldAlbumId, Int64 aNewAlbumId)
            {
                iOldAlbumId.Value = aOldAlbumId;
                iNewAlbumId.Value = aNewAlbumId;

                // Rewrites every Metadatum row that holds the old id under the album tag, so all
                // items of one album move to the new id together.
                iUpdateCommand.ExecuteNonQuery();
            }
        }
    }
}
