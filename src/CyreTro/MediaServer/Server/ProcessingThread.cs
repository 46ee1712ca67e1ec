/*
 * Runs scheduled actions one after another by chaining each onto the previous task with
 * ContinueWith. Any exception is logged and swallowed so later actions still run. WaitComplete
 * keeps appending an empty continuation and waiting on it until that continuation is the last
 * link, meaning nothing was queued behind it. Dispose simply waits in that way.
 */
using System;
using System.Threading.Tasks;

namespace CyreTro.MediaServer.Server
{
    public class ProcessingThread : IDisposable
    {
        private readonly object iLock;

        private Task iTask;
        private int iRunningTaskId;

        public ProcessingThread()
        {
            iLock = new object();
            // An already-started no-op task seeds the chain, so Schedule always has a task to
            // continue from.
            iTask = Task.Factory.StartNew(() => { });
        }

        public void Schedule(Action aAction)
        {
            lock (iLock)
            {
                // A continuation runs however the previous task ended. Because each action's
                // exceptions are caught inside, no link in the chain faults.
                iTask = iTask.ContinueWith((t) =>
                {
                    lock (iLock)
                    {
                        iRunningTaskId = Task.CurrentId.Value;
                    }

                    try
                    {
                        aAction();
                    }
                    catch (Exception e)
                    {
                        Log.Write("media-app", e.ToString());
                    }
                });
            }
        }

        public void WaitComplete()
        {
            bool complete = false;
            while (!complete)
            {
                Task task;
                lock (iLock)
                {
                    task = iTask = iTask.ContinueWith((t) =>
                    {
                        lock (iLock)
                        {
                            iRunningTaskId = Task.CurrentId.Value;
                            // This is true only when nothing was scheduled after this
                            // continuation. Otherwise the loop appends another continuation and
                            // waits again.
                            complete = iTask.Id == iRunningTaskId;
                        }
                    });
                }
                task.Wait();
            }
        }

        public void Dispose()
        {
            WaitComplete();
        }
    }
}
