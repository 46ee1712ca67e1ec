/*
 * Wraps a numeric item key; ToString gives its decimal form, and the internal Key property returns
 * the raw number.
 */
using CyreTro.MediaServer.Server;

namespace CyreTro.MediaServer.Database.SQLite
{
    internal class Item : IItem
    {
        private long iKey;

        public Item(long aKey)
        {
            iKey = aKey;
        }

        public override string ToString()
        {
            return iKey.ToString();
        }

        // internal methods

        internal long Key
        {
            get { return iKey; }
        }
    }
}
