using System.Data.SQLite;

namespace CyreTro.MediaServer.Database.SQLite
{
    //Does nothing, useful for filling in gaps when version numbers jump by more than 1.
    public class NullMigration : IDatabaseMigration
    {
        /// <summary>
        /// Input and output are the same version, so this step can sit in a chain without breaking
        /// the version-matching check.
        /// </summary>
        public NullMigration(int aOutputVersion)
        {
            OutputVersion = aOutputVersion;
        }

        public int InputVersion
        {
            //The input and output versions of the null migration are the same - this indicates
            //that the migration does nothing to the database.
            get { return OutputVersion; }
        }

        public int OutputVersion { get; private set; }

        /// <summary>
        /// Intentionally empty: the schema at this version needs no change.
        /// </summary>
        public void Apply(SQLiteConnection aConnection)
        {
            
        }
    }
}
