/*
 * Accepts connections through a TcpServer and serves HTTP requests on each one, one after another.
 * Handlers are kept in a dictionary keyed by first path segment and guarded by a lock, so they can
 * be added or removed while requests run. For each session Process builds an HttpConnection, which
 * reads headers while an idle timer runs and passes the lines to a thread-pool worker that parses
 * them and calls the handler. Once the handler's task ends, the response is closed and any unread
 * body skipped. The connection then reads the next request or calls the session's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.Tcp;

namespace CyreTro.Http
{
    /// <summary>
    /// HTTP/1.1 server on a TcpServer. A request goes to the handler added under its first path
    /// segment, which is popped, so the handler sees the rest in Remainder; with no such handler the
    /// answer is 404. Connections are kept alive unless the request or response says otherwise.
    /// </summary>
    public class HttpServer : IHttpFramework, ITcpSessionHandler, IDisposable
    {
        private readonly object iLock;
        /// <summary>
        /// Keyed by the first path segment exactly as decoded by HttpEnvironment, compared with
        /// case.
        /// </summary>
        private readonly Dictionary<string, Func<IHttpEnvironment, Task>> iHandlers;
        private readonly TcpServer iTcpServer;

        /// <summary>
        /// aPort 0 lets the system pick a port; Endpoint gives the one in use.
        /// </summary>
        public HttpServer(IPAddress aAddress, int aPort, int aMaxConnections)
        {
            iLock = new object();
            iHandlers = new Dictionary<string, Func<IHttpEnvironment, Task>>();
            // The TcpServer is given this server as its session handler, so it calls Process for
            // each session.
            iTcpServer = new TcpServer(aAddress, aPort, aMaxConnections, this);
        }

        public IPEndPoint Endpoint
        {
            get { return iTcpServer.Endpoint; }
        }

        public void AddHttpHandler(string aPath, Func<IHttpEnvironment, Task> aHandler)
        {
            lock (iLock)
            {
                // Adding under a path that already has a handler replaces that handler.
                iHandlers[aPath] = aHandler;
            }
        }

        public void RemoveHttpHandler(string aPath)
        {
            lock (iLock)
            {
                iHandlers.Remove(aPath);
            }
        }

        internal Func<IHttpEnvironment, Task> FindHandler(string aPath)
        {
            Func<IHttpEnvironment, Task> handler = null;
            // A request for "/" has no segments, so Peek gives null, no handler is found and the
            // answer is 404.
            if (aPath != null)
            {
                lock (iLock)
                {
                    // Dictionary does not support a read concurrent with a write, so lookups take
                    // the same lock as Add and Remove.
                    iHandlers.TryGetValue(aPath, out handler);
                }
            }
            return handler;
        }

        public void Process(ITcpStream aStream, Action aCallback)
        {
            // Each session gets its own connection object, which calls aCallback when the
            // connection is done.
            new HttpConnection(this, aStream, aCallback).ReadRequest();
        }

        public void Dispose()
        {
            iTcpServer.Dispose();
        }
    }

    /// <summary>
    /// The requests of one connection, one after another. A connection left idle between requests
    /// is closed after kIdleTimeoutMs.
    /// </summary>
    internal class HttpConnection
    {
        private const int kIdleTimeoutMs = 30000;

        private readonly HttpServer iServer;
        private readonly ITcpStream iStream;
        private readonly Action iCallback;
        private readonly object iLock;
        /// <summary>
        /// One timer per connection, rearmed for each wait for headers and disposed in Complete.
        /// </summary>
        private readonly Timer iTimer;
        /// <summary>
        /// True only while waiting for a request's headers; the timeout closes the session only
        /// then, so a slow handler is not cut off.
        /// </summary>
        private bool iWaiting;

        public HttpConnection(HttpServer aServer, ITcpStream aStream, Action aCallback)
        {
            iServer = aServer;
            iStream = aStream;
            iCallback = aCallback;
            iLock = new object();
            iTimer = new Timer(IdleTimeout);
        }

        public void ReadRequest()
        {
            lock (iLock)
            {
                iWaiting = true;
                // Armed with no period: it fires 30 s after the wait starts unless RequestRead
                // stops it first.
                iTimer.Change(kIdleTimeoutMs, Timeout.Infinite);
            }
            iStream.ReadHeaders(RequestRead);
        }

        private void IdleTimeout(object aState)
        {
            lock (iLock)
            {
                // Checked under the lock because headers may arrive at the same moment; if
                // RequestRead cleared iWaiting first, the request goes ahead.
                if (iWaiting)
                {
                    (iStream as TcpSession).Close();
                }
            }
        }

        private void RequestRead(IEnumerable<string> aLines)
        {
            lock (iLock)
            {
                iWaiting = false;
                iTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            // Null lines mean no request came, for example because the connection ended, so the
            // connection is finished.
            if (aLines == null)
            {
                Complete();
                return;
            }
            // Copied before queuing so that the worker holds its own list.
            List<string> lines = aLines.ToList();
            // Off the receive thread: a handler reading the body waits for data from it.
            ThreadPool.QueueUserWorkItem(delegate { Handle(lines); });
        }

        private void Handle(List<string> aLines)
        {
            HttpEnvironment environment = HttpEnvironment.Parse(iStream, aLines);
            if (environment == null)
            {
                // A malformed request gets a fixed 400 with Connection: close, and nothing more is
                // read from this connection.
                iStream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                Complete();
                return;
            }
            Task task = null;
            try
            {
                Func<IHttpEnvironment, Task> handler = iServer.FindHandler(environment.Peek);
                if (handler == null)
                {
                    // With no handler for the first segment, a 404 is sent and the response closed
                    // at once.
                    environment.FlushSendNotFound();
                }
                else
                {
                    // Popped so that the handler sees the rest of the path in Remainder.
                    string prefix = environment.Pop;
                    // A handler that throws before returning its task is caught below and answered
                    // with 500.
                    task = handler(environment);
                }
            }
            catch (Exception e)
            {
                environment.FlushSendInternalServerError(e);
            }
            if (task == null)
            {
                Finish(environment, null);
            }
            else
            {
                // Finish runs whether the task completed, faulted or was cancelled; only a fault
                // turns into a 500.
                task.ContinueWith(t => Finish(environment, t));
            }
        }

        private void Finish(HttpEnvironment aEnvironment, Task aTask)
        {
            try
            {
                if (aTask != null && aTask.IsFaulted)
                {
                    // If the headers are already out, this only marks the connection to close.
                    aEnvironment.FlushSendInternalServerError(aTask.Exception);
                }
                // Closes the response if the handler did not, sending any buffered body.
                aEnvironment.Close();
                // The next request is read only if the connection can be kept and the rest of this
                // body was consumed; otherwise the connection ends.
                if (aEnvironment.KeepAlive && aEnvironment.SkipRequestBody())
                {
                    ReadRequest();
                    return;
                }
            }
            catch (Exception)
            {
            }
            // A failure while finishing also ends up here, so the connection is still completed.
            Complete();
        }

        private void Complete()
        {
            lock (iLock)
            {
                // Taken under the lock that IdleTimeout and ReadRequest use; the callback given to
                // Process runs after that.
                iTimer.Dispose();
            }
            iCallback();
        }
    }
}
