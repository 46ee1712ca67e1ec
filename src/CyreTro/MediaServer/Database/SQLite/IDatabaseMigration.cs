/*
 * Upgrades an SQLite database from an input schema version to an output version.
 */
using System.Data.SQLite;

namespace CyreTro.MediaServer.Database.SQLite
{
    public interface IDatabaseMigration
    {
        int InputVersion { get; }
        int OutputVersion { get; }
        void Apply(SQLiteConnection aConnection);
    }
}
