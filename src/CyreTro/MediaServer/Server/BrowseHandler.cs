/*
 * BrowseHandler opens a Mirror over the browse tree and gives each new BrowseSession that mirror
 * plus a callback that takes the session out of the tracked list. Refresh calls Changed on every
 * tracked session. BrowseNodeCacher runs a background thread that takes queued browse nodes one at
 * a time and passes each node's request to the query handler. A semaphore counts the pending work,
 * and a flag tells the thread to stop.
 */
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class BrowseHandler : IBrowseHandler, IRefreshable
    {
        private readonly IMirror<IBrowseChild> iMirror;
        private readonly List<BrowseSession> iSessions;

        public BrowseHandler(IBrowseTree aBrowseTree)
        {
            iMirror = new Mirror<IBrowseChild>(aBrowseTree.BrowseTree);
            iMirror.Open();
            iSessions = new List<BrowseSession>();
        }

        public IBrowseSession CreateBrowseSession()
        {
            // The callback removes the session under the same lock used for adding, so sessions
            // can end from any thread.
            var session = new BrowseSession(iMirror, (s) => { lock (iSessions) { iSessions.Remove(s); } });

            lock (iSessions)
            {
                iSessions.Add(session);
            }

            return session;
        }

        /// <summary>
        /// Tells every open session that the browsed content has changed.
        /// </summary>
        public void Refresh()
        {
            List<BrowseSession> sessions;

            lock (iSessions)
            {
                // Works on a copy so Changed runs outside the lock, and a session can remove
                // itself meanwhile without breaking the loop.
                sessions = new List<BrowseSession>(iSessions);
            }

            foreach (var session in sessions)
            {
                session.Changed();
            }
        }

        public void Dispose()
        {
            iMirror.Dispose();
        }
    }

    public class BrowseNodeCacher : IBrowseNodeCacher
    {
        private readonly IQueryHandler iQueryHandler;
        private readonly System.Collections.Generic.Queue<IBrowseNode> iQueue;
        private readonly System.Threading.Semaphore iSemaphore;
        private readonly System.Threading.Thread iThread;

        private bool iTerminate;

        public BrowseNodeCacher(IQueryHandler aQueryHandler)
        {
            iQueryHandler = aQueryHandler;
            iQueue = new System.Collections.Generic.Queue<IBrowseNode>();
            // Counts queued nodes plus the single release made by Dispose; WaitOne blocks while
            // the count is zero.
            iSemaphore = new System.Threading.Semaphore(0, int.MaxValue);
            iThread = new System.Threading.Thread(Run);
            iThread.Start();
        }

        void Run()
        {
            IBrowseNode node;
            IRequest request;

            try
            {
                while (true)
                {
                    iSemaphore.WaitOne();

                    lock (iThread)
                    {
                        // Checked on each wake before dequeuing, so nodes still queued when
                        // Dispose runs are never queried.
                        if (iTerminate)
                        {
                            break;
                        }
                    }

                    lock (iQueue)
                    {
                        node = iQueue.Dequeue();
                    }
                    request = node.CreateRequest();

                    // A failed query is dropped here, so the nodes queued after it are still
                    // cached.
                    try
                    {
                        iQueryHandler.Query(request);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        public void Queue(IBrowseNode aNode)
        {
            lock (iQueue)
            {
                iQueue.Enqueue(aNode);
            }

            iSemaphore.Release();
        }

        public void Dispose()
        {
            lock (iThread)
            {
                iTerminate = true;
            }

            iSemaphore.Release();
            // Join waits for any query in progress to return before the semaphore is disposed.
            iThread.Join();
            iSemaphore.Dispose();
        }
    }
}
