/*
 * Hands out increasing keys for folders, items and metadata from three counters seeded by the
 * caller. Each getter returns the current value and then increments it under one lock shared by
 * all three counters, so two concurrent calls to the same getter never get the same key. Example:
 * seeded with 10, the first GetNextKeyItem returns 10 and the second 11.
 */
namespace CyreTro.MediaServer.Database.SQLite
{
    //Generates unique keys for various database tables
    internal class DatabaseKeyDispenser
    {
        private readonly object iAutoIncrementLock;

        private long iNextKeyFolder;
        private long iNextKeyItem;
        private long iNextKeyMetadatum;

        public DatabaseKeyDispenser(long aNextKeyFolder, long aNextKeyItem, long aNextKeyMetadatum)
        {
            iAutoIncrementLock = new object();
            iNextKeyFolder = aNextKeyFolder;
            iNextKeyItem = aNextKeyItem;
            iNextKeyMetadatum = aNextKeyMetadatum;
        }

        public long GetNextKeyFolder()
        {
            lock (iAutoIncrementLock)
            {
                return iNextKeyFolder++;
            }
        }

        public long GetNextKeyItem()
        {
            lock (iAutoIncrementLock)
            {
                return iNextKeyItem++;
            }
        }

        public long GetNextKeyMetadatum()
        {
            lock (iAutoIncrementLock)
            {
                return iNextKeyMetadatum++;
            }
        }
    }
}
