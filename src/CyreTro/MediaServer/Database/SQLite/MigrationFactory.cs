/*
 * Maps a stored database version to the migration that starts from it. Version 0 gets the album id
 * renumbering with a minimum id of 100, version 1 gets a migration that changes nothing, and any
 * other version throws a DatabaseException.
 */
using System;

using CyreTro.MediaServer.Server;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Database.SQLite
{
    public class MigrationFactory
    {
        /// <summary>
        /// First id that the renumbering to version 1 hands out.
        /// </summary>
        const int MinAlbumIdV1 = 100;

        private readonly ITagManager iTagManager;
        private readonly Action<string> iLogAction;

        public MigrationFactory(ITagManager aTagManager, Action<string> aLogAction)
        {
            iTagManager = aTagManager;
            iLogAction = aLogAction;
        }

        public IDatabaseMigration GetMigration(int aDatabaseVersion)
        {
            switch (aDatabaseVersion)
            {
                case 0: return new JukeboxAlbumIdMigration(iTagManager, MinAlbumIdV1, iLogAction);
                case 1: return new NullMigration(1);

                default:
                    throw new DatabaseException(string.Format("Unknown database version: {0}. ",
                                                              aDatabaseVersion));
            }
        }
    }
}
