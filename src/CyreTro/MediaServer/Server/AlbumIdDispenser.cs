using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    // Hand out IDs for albums (DigestId system tag) that don't clash with our most used album art.

    class AlbumIdDispenser
    {
        /// <summary>
        /// Preferred codes run from 100 to 9999 inclusive, which gives 9900 codes before any refill
        /// has measured real use.
        /// </summary>
        private const int MinAllowedCode = 100;
        private const int MaxPreferredCode = 9999;
        /// <summary>
        /// Refill keeps at most this many free preferred codes on the stack, so a refill is needed
        /// again after about 100 allocations.
        /// </summary>
        private const int CacheSize = 100;

        private readonly CyreTro.Os.App.ITag iKeyTag;
        private readonly object iLock = new object();

        /// <summary>
        /// Max used key in DB.
        /// </summary>
        private uint iMaxUsedCode;

        /// <summary>
        /// Codes in the preferred range that are not currently used.
        /// </summary>
        private int iAvailablePreferredCodes;

        /// <summary>
        /// Unused codes in preferred range in reverse order. DB might not get the first hit when querying this so
        /// it might have been used even though DigestId tag is not in DB.
        /// </summary>
        private Stack<uint> iCachedPreferredCodes = new Stack<uint>();


        public AlbumIdDispenser(CyreTro.Os.App.ITag aKeyTag)
        {
            iKeyTag = aKeyTag;
            iAvailablePreferredCodes = MaxPreferredCode - MinAllowedCode + 1;
        }


        ////////////////
        // Database-dependent methods that require that iLock is held.

        private void Refill(IDatabaseReader aDatabaseReader)
        {
            // Find max in a similar manner to FindIdsForDigest().

            IEnumerable<IDatum> datums = aDatabaseReader.Evaluate(null, iKeyTag);
            // Keys are parsed as uint, so a stored DigestId that is not a non-negative number
            // throws here and aborts the refill.
            IEnumerable<uint> keys = datums.Select(datum => datum.First(iKeyTag)).
                                            Where(metadatum => metadatum != null).
                                            Select(metadatum => metadatum.Value).
                                            Select(value => uint.Parse(value));

            // If check is cheaper than .Max() which basically always iterates through everything.
            iMaxUsedCode = keys.Any() ? keys.Max() : MaxPreferredCode;

            // ToDictionary throws on a repeated key, so two albums that share a code make Refill
            // fail.
            Dictionary<uint, int>  keysDict = keys.ToDictionary(value => value, value => 1);

            int available = 0;
            List<uint> unusedInARow = new List<uint>(CacheSize);
            // This scans the whole preferred range to count every free code, but caches only the
            // lowest CacheSize of them.
            for (int i = MinAllowedCode; i <= MaxPreferredCode; i++) {
                if (!keysDict.ContainsKey((uint) i)) {
                    available++;

                    if (unusedInARow.Count < CacheSize) {
                        unusedInARow.Add((uint) i);
                    }
                }
            }

            // The list is reversed before it is pushed, so the lowest free code ends up on top and
            // Pop hands out codes in ascending order, for example 100, then 101.
            unusedInARow.Reverse();

            iAvailablePreferredCodes = available;
            iCachedPreferredCodes = new Stack<uint>(unusedInARow);
        }

        private string AllocPreferredCode(ITransaction aTransaction)
        {
            // Refill runs only when the stack is empty but the counter says free codes remain.
            // Once the counter reaches zero, the database is not queried again.
            if (iCachedPreferredCodes.Count < 1 && iAvailablePreferredCodes > iCachedPreferredCodes.Count) {
                Refill(aTransaction);
            }

            if (iCachedPreferredCodes.Count == 0) {
                // Everything in preferred range is already used.
                return null;
            }


            // For the following two transaction-dependent, we could set up actions before our transaction is
            // committed. However, so far we don't do anything between getting these values, and commiting. Ideally,
            // we could have a Stack here that would defensively copy it's original values when transaction starts,
            // and discard when the transaction ends, but that's kind of unnecessary work we don't have to do just
            // at the moment.
            // For locking, we'd have to expand the current lock, since another transaction might have started
            // by the time this fires.

            aTransaction.AfterRollback(delegate(IDatabaseReader dbReader) {
                // The problem here is that another thread might already start another transaction after getting the
                // lock. This might overwrite what this transaction is just doing.
                lock(iLock) {
                    Refill(dbReader);
                }
            });


            // The count is decremented before Pop so that it stays in step with the stack; a
            // rollback corrects both by refilling from the database.
            iAvailablePreferredCodes--;
            return iCachedPreferredCodes.Pop().ToString();
        }

        /// <summary>
        /// Absolutely anything that wasn't tried so far that is above the preferred range. This could also be used to
        /// hand out whatever ID if there's a problem with DB.
        /// </summary>
        /// <returns></returns>
        private string AllocNonPreferredCode()
        {
            // Incrementing at uint.MaxValue would wrap around to zero, so allocation stops instead
            // of handing out a clashing code.
            if (iMaxUsedCode == uint.MaxValue) {
                throw new InvalidOperationException("Ran out of album ID codes");
            }

            // After a refill with no keys, iMaxUsedCode is 9999, so the first non-preferred code
            // is 10000.
            iMaxUsedCode++;
            return iMaxUsedCode.ToString();
        }


        /// <summary>
        /// Preferred codes take priority, and a code above the preferred range is used only once
        /// all 9900 preferred codes are taken. Both steps run under iLock.
        /// </summary>
        public string AllocCode(ITransaction aTransaction)
        {
            string retVal;
            lock(iLock) {
                // First try to get one with lower codes.
                retVal = AllocPreferredCode(aTransaction);
                if (retVal == null) {
                    retVal = AllocNonPreferredCode();
                }
            }
            return retVal;
        }
    }
}
