/*
 * Runs actions one at a time and in order by chaining each onto the tail task held in iTask. It
 * records the id of the continuation that is running so callers can tell whether they are already
 * on this queue. Schedule queues work without waiting and Execute queues it and blocks, running it
 * inline when called from the queue. Assert checks that the caller is on the queue, and Dispose
 * waits until no more work is chained behind it.
 */
using System;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    public class WatchableThread : IWatchableThread, IDisposable
    {
        private readonly Action<Exception> iExceptionReporter;
        private readonly object iLock;
        private Task iTask;
        /// <summary>
        /// Id of the continuation now running. It starts at 0 and Task.CurrentId is null outside
        /// any task, so a call from an ordinary thread never matches it.
        /// </summary>
        private int iRunningTaskId;

        public WatchableThread(Action<Exception> aExceptionReporter)
        {
            iExceptionReporter = aExceptionReporter;
            iLock = new object();
            // An empty task gives the chain a head for the first ContinueWith.
            iTask = Task.Factory.StartNew(() => { });
        }

        private void Wait()
        {
            bool complete = false;

            while (!complete) {
                Task wait = null;

                lock (iLock) {
                    if (Task.CurrentId == iRunningTaskId) {
                        break;
                    }

                    // wait is assigned while iLock is held, and the continuation takes iLock
                    // before it reads wait, so it never sees wait unset. complete becomes true
                    // only when nothing was chained after this empty step; otherwise the loop
                    // appends another step and waits again.
                    wait = iTask = iTask.ContinueWith((t) => {
                        lock (iLock) {
                            iRunningTaskId = wait.Id;
                        }

                        lock (iLock) {
                            complete = iTask.Id == wait.Id;
                        }
                    });
                }

                wait.Wait();
            }
        }

        public void Assert()
        {
            lock (iLock) {
                // True only when the caller is the continuation that set iRunningTaskId, that is,
                // it is running on this queue.
                Do.Assert(Task.CurrentId == iRunningTaskId);
            }
        }

        public void Schedule(Action aAction)
        {
            lock (iLock) {
                // ContinueWith runs the step whatever the outcome of the previous task, and
                // exceptions go to the reporter, so one failing action does not stop the ones
                // after it.
                iTask = iTask.ContinueWith((t) => {
                    lock (iLock) {
                        // Task.CurrentId here is this continuation's own id, so Assert and Execute
                        // called from inside aAction see a match.
                        iRunningTaskId = Task.CurrentId.Value;
                    }

                    try {
                        aAction();
                    }
                    catch (Exception e) {
                        iExceptionReporter(e);
                    }
                });
            }
        }

        public void Execute(Action aAction)
        {
            Task wait = null;
            bool inline;

            lock (iLock) {
                inline = Task.CurrentId == iRunningTaskId;
            }

            // When called from the queue itself, the action runs inline, outside the lock so other
            // threads can still queue work; queuing it and waiting would block forever.
            if (inline) {
                aAction();
                return;
            }

            lock (iLock) {
                wait = iTask = iTask.ContinueWith((t) => {
                    lock (iLock) {
                        iRunningTaskId = wait.Id;
                    }

                    try {
                        aAction();
                    }
                    catch (Exception e) {
                        iExceptionReporter(e);
                    }
                });
            }

            wait.Wait();
        }

        public void Dispose()
        {
            Wait();
        }
    }
}
