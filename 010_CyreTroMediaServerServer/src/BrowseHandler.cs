namespace CyreTro.MediaServer.Server
{
    public class BrowseHandler : IBrowseHandler, IRefreshable
    {
        public BrowseHandler()
        {
        }

        public IBrowseSession CreateBrowseSession()
        {
            // No browse sessions are created, so callers always get null.
            return null;
        }

        public void Refresh()
        {
        }

        public void Dispose()
        {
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
                    // Each item is signalled by a single release. Dispose releases once more so
                    // that the thread wakes up and sees iTerminate.
                    iSemaphore.WaitOne();

                    lock (iThread)
                    {
                        if (iTerminate)
                        {
                            break;
                        }
                    }

                    node = iQueue.Dequeue();
                    request = node.CreateRequest();

                    iQueryHandler.Query(request);
                }
            }
            catch
            {
            }
        }

        public void Queue(IBrowseNode aNode)
        {
        }

        public void Dispose()
        {
            lock (iThread)
            {
                iTerminate = true;
            }

            // The thread must be woken before Join, otherwise it stays blocked in WaitOne forever.
            iSemaphore.Release();
            iThread.Join();
            iSemaphore.Dispose();
        }
    }
}
