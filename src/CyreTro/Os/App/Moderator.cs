using System;
using System.Threading;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Gathers signals and calls back fewer times than it is signalled.
    /// </summary>
    public interface IModerator : IDisposable
    {
        void Signal();
    }

    /// <summary>
    /// Calls back at most once per timeout, on a timer thread: the first signal calls back at
    /// once, signals in the following timeout are gathered into one call at its end.
    /// </summary>
    public class ModeratorMaxRate
    {
        private readonly uint iTimeoutMs;
        private readonly Action iCallback;
        private readonly object iLock;
        private readonly Timer iTimer;
        private bool iRunning;
        private bool iPending;

        public ModeratorMaxRate(uint aTimeoutMs, Action aCallback)
        {
            iTimeoutMs = aTimeoutMs;
            iCallback = aCallback;
            iLock = new object();
            iTimer = new Timer(TimerExpired);
        }

        public void Signal()
        {
            lock (iLock)
            {
                iPending = true;

                if (!iRunning)
                {
                    iRunning = true;
                    iTimer.Change(0, Timeout.Infinite);
                }
            }
        }

        private void TimerExpired(object aState)
        {
            lock (iLock)
            {
                if (!iPending)
                {
                    iRunning = false;
                    return;
                }

                iPending = false;
            }

            iCallback();

            lock (iLock)
            {
                iTimer.Change(iTimeoutMs, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Calls back, on a timer thread, once no signal has come for the timeout, or as soon as
    /// aCount signals have gathered.
    /// </summary>
    public class ModeratorWaitUntilQuietUnless : IModerator
    {
        private readonly uint iTimeoutMs;
        private readonly uint iMaxCount;
        private readonly Action iCallback;
        private readonly object iLock;
        private readonly Timer iTimer;
        private uint iCount;

        public ModeratorWaitUntilQuietUnless(uint aTimeoutMs, uint aCount, Action aCallback)
        {
            iTimeoutMs = aTimeoutMs;
            iMaxCount = aCount;
            iCallback = aCallback;
            iLock = new object();
            iTimer = new Timer(TimerExpired);
        }

        public void Signal()
        {
            lock (iLock)
            {
                iCount++;
                iTimer.Change(iCount >= iMaxCount ? 0 : iTimeoutMs, Timeout.Infinite);
            }
        }

        private void TimerExpired(object aState)
        {
            lock (iLock)
            {
                if (iCount == 0)
                {
                    return;
                }

                iCount = 0;
            }

            iCallback();
        }

        public void Dispose()
        {
            using (ManualResetEvent wait = new ManualResetEvent(false))
            {
                iTimer.Dispose(wait);
                wait.WaitOne();
            }
        }
    }
}
