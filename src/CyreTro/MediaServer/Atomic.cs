/*
 * Serialises transactions. CreateTransaction enters the monitor of the AtomicLock, begins a
 * handler transaction and returns an Atomic token. The token's Dispose ends the transaction and
 * exits the monitor, so other threads wait until the token is disposed. CheckTransaction throws
 * unless it is given the current token.
 */
using System;

namespace CyreTro.MediaServer
{
    public class AtomicException : Exception
    {
        internal AtomicException(string aMessage)
            : base(aMessage)
        {
        }
    }

    public class Atomic : IAtomic
    {
        private readonly AtomicLock iLock;

        public Atomic(AtomicLock aLock)
        {
            iLock = aLock;
        }

        public void Dispose()
        {
            iLock.DestroyTransaction();
        }
    }

    public class AtomicLock
    {
        private readonly IAtomicHandler iHandler;
        private readonly object iLock;
        private IAtomic iTransaction;

        public AtomicLock(IAtomicHandler aHandler)
        {
            iHandler = aHandler;
            iLock = new object();
        }

        public IAtomic CreateTransaction()
        {
            // This lock effectively limits DB access to 1 thread, when using SQLite at least.
            System.Threading.Monitor.Enter(this);

            try {
                iHandler.BeginTransaction();
            }
            catch(Exception e) {
                // No token exists yet to release the monitor later, so it is released here before
                // rethrowing.
                System.Threading.Monitor.Exit(this);
                throw e;
            }

            lock(iLock) {
                // Only this token passes CheckTransaction, until DestroyTransaction sets the field
                // back to null.
                iTransaction = new Atomic(this);
                return iTransaction;
            }
        }

        // This function has to be called when a transaction is started and checked against within
        // functions that must be called within a transaction.

        public void CheckTransaction(IAtomic aTransaction, string aMessage)
        {
            lock(iLock) {
                if(iTransaction != aTransaction) {
                    throw new AtomicException(aMessage);
                }
            }
        }

        internal void DestroyTransaction()
        {
            lock(iLock) {
                iTransaction = null;
            }
            
            try {
                iHandler.EndTransaction();
            }
            catch(Exception e) {
                System.Threading.Monitor.Exit(this);
                throw e;
            }

            // Monitor.Exit only works on the thread that entered the monitor, so the Atomic must
            // be disposed on the thread that created it. The monitor is released even when
            // EndTransaction throws.
            System.Threading.Monitor.Exit(this);
        }
    }
}
