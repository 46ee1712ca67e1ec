/*
 * Throttles actions on a watchable thread. The first Schedule runs its action at once and, if
 * asked, starts a one-shot timer; while that timer is pending, each Schedule only replaces the
 * waiting action and may restart the timer. When the timer fires, the waiting action, if any, runs
 * on the watchable thread and the timer is cleared, so the next call runs at once again. With a
 * 500 ms delay and A, B and C scheduled at 0, 100 and 200 ms, all moderated, A runs at once, C
 * runs about 700 ms in, and B never runs.
 */
using System;
using System.Threading;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
    public class XappModerator : IDisposable
    {
        private IWatchableThread iWatchableThread;
        private UInt32 iDelay;
        private Timer iTimer;
        private Action iNextAction;

        public XappModerator(IWatchableThread aWatchableThread, UInt32 aDelay)
        {
            aWatchableThread.Assert();
            iWatchableThread = aWatchableThread;
            iDelay = aDelay;
        }

        public void Schedule(Action aAction, Boolean aModerateNext)
        {
            iWatchableThread.Assert();
            if (iTimer == null)
            {
                aAction();
                if (aModerateNext)
                {
                    // The single-argument Timer constructor leaves the timer stopped until Change
                    // starts it.
                    iTimer = new Timer(
                        delegate
                        {
                            // The timer callback runs on a thread-pool thread, so the work is
                            // posted to the watchable thread, where every field is touched.
                            iWatchableThread.Schedule(
                                delegate
                                {
                                    if (iNextAction != null)
                                    {
                                        iNextAction();
                                    }
                                    iNextAction = null;
                                    // Dispose may have run since the timer fired and ended it.
                                    if (iTimer != null)
                                    {
                                        iTimer.Dispose();
                                        iTimer = null;
                                    }
                                });
                        });
                    iTimer.Change(iDelay, Timeout.Infinite);
                }
            }
            else
            {
                iNextAction = aAction;
                if (aModerateNext)
                {
                    // Restarting pushes the firing time out by a full delay; without
                    // aModerateNext, the timer keeps its time and only the action changes.
                    iTimer.Change(iDelay, Timeout.Infinite);
                }
            }
        }

        public void Dispose()
        {
            iWatchableThread.Assert();
            // Clearing the action means that a callback already posted runs nothing.
            iNextAction = null;
            if (iTimer != null)
            {
                iTimer.Dispose();
                iTimer = null;
            }
        }
    }
}
