using System;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// An open transaction of an AtomicLock; disposing it ends the transaction.
    /// </summary>
    public interface IAtomic : IDisposable
    {
    }
}
