using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CyreTro.Tcp
{
    /// <summary>
    /// Defines a generic server for TCP connections
    /// </summary>
    public class TcpServer : IDisposable
    {
        /// <summary>
        /// Backlog length handed to Listen.
        /// </summary>
        private const int kMaxAcceptBacklog = 100;      // maximum number of connections to keep in the SYN queue
        private const int kMaxAcceptEventArgs = 20;     // must be substantially less than kMaxAcceptBacklog as the SYN queue is handled by the OS
        private const int kMaxReceiveBufferBytes = 16384;
        private const int kMaxSendBufferBytes = 262144;

        // constructor args
        private readonly IPAddress iAddress;
        private readonly int iPort;
        private readonly int iMaxConnections;
        private readonly ITcpSessionHandler iTcpSessionHandler;
        // shared state
        private readonly CancellationTokenSource iCancellationTokenSource;
        // limited by kMaxAcceptEventArgs
        private readonly Semaphore iAcceptSemaphore;
        // limited by iMaxConnections
        private readonly Semaphore iTcpSessionSemaphore;
        // limited by kMaxAcceptEventArgs
        private readonly Stack<SocketAsyncEventArgs> iAcceptEventArgs;
        // limited by iMaxConnections
        private readonly Stack<TcpSession> iFreeSessions;
        private readonly List<TcpSession> iSessions;    // all the sessions, whether free or busy
        private readonly byte[] iBuffer;
        private readonly ITcpMonitor iMonitor;
        // always last in the list as everything else must be allocated before calling listen
        private readonly Socket iListenSocket;

        public TcpServer(IPAddress aAddress, int aPort, int aMaxConnections, ITcpSessionHandler aTcpSessionHandler)
        {
            iAddress = aAddress;
            iPort = aPort;
            iMaxConnections = aMaxConnections;
            iTcpSessionHandler = aTcpSessionHandler;

            iCancellationTokenSource = new CancellationTokenSource();
            // accept
            iAcceptSemaphore = new Semaphore(kMaxAcceptEventArgs, kMaxAcceptEventArgs);
            // tcp session
            iTcpSessionSemaphore = new Semaphore(iMaxConnections, iMaxConnections);
            iAcceptEventArgs = new Stack<SocketAsyncEventArgs>(kMaxAcceptEventArgs);
            for (int i = 0; i < kMaxAcceptEventArgs; i++)
            {
                SocketAsyncEventArgs args = new SocketAsyncEventArgs();
                args.Completed += new EventHandler<SocketAsyncEventArgs>(AcceptCompleted);
                iAcceptEventArgs.Push(args);
            }
            // One contiguous block holds every session's 16 KiB receive region followed by its 256
            // KiB send region. For 10 connections this is 10 * (16384 + 262144) = 2785280 bytes.
            iBuffer = new byte[(iMaxConnections * kMaxReceiveBufferBytes) + (iMaxConnections * kMaxSendBufferBytes)];
            int offset = 0;
            iFreeSessions = new Stack<TcpSession>(iMaxConnections);
            iSessions = new List<TcpSession>();
            iMonitor = new TcpMonitorNull();
            for (uint i = 0; i < iMaxConnections; i++)
            {
                TcpSession session = new TcpSession(i, iMonitor, iTcpSessionHandler, iCancellationTokenSource.Token,
                    iBuffer, offset, kMaxReceiveBufferBytes, offset + kMaxReceiveBufferBytes, kMaxSendBufferBytes);
                iFreeSessions.Push(session);
                iSessions.Add(session);
                offset += kMaxReceiveBufferBytes + kMaxSendBufferBytes;
            }

            // create the socket that will listen for incoming connections
            IPEndPoint localEndPoint = new IPEndPoint(iAddress, iPort);
            iListenSocket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            iListenSocket.NoDelay = true;                                   // no Nagle algorithm
            iListenSocket.LingerState = new LingerOption(false, 0);         // no time waits - sockets disappear without trace just after a close
            iListenSocket.Bind(localEndPoint);
            iListenSocket.Listen(kMaxAcceptBacklog);                        // length of SYN queue
            // Reads back the actual port, which matters when aPort was 0 and the OS picked one.
            iPort = (iListenSocket.LocalEndPoint as IPEndPoint).Port;
            BeginAccept();
        }

        private void AcceptCompleted(object aSender, SocketAsyncEventArgs aArgs)
        {
            ProcessAccept(aArgs);
        }

        /// <summary>
        /// Blocks until an accept args object is free, so at most kMaxAcceptEventArgs accepts are
        /// outstanding.
        /// </summary>
        private void BeginAccept()
        {
            iAcceptSemaphore.WaitOne();
            SocketAsyncEventArgs args;
            lock (iAcceptEventArgs)
            {
                args = iAcceptEventArgs.Pop();
            }
            try
            {
                // A false result means the accept completed synchronously and the Completed event
                // will not fire, so it is handled here, on a pool thread so that a run of
                // synchronous accepts does not nest, each level holding an accept permit.
                if (!iListenSocket.AcceptAsync(args))
                {
                    ThreadPool.QueueUserWorkItem(delegate { ProcessAccept(args); });
                }
            }
            catch
            {
                lock (iAcceptEventArgs)
                {
                    iAcceptEventArgs.Push(args);
                }
                iAcceptSemaphore.Release();
            }
        }

        private void ProcessAccept(SocketAsyncEventArgs aArgs)
        {
            if (aArgs.SocketError == SocketError.Success)
            {
                // The next accept is posted before this connection waits for a free session, so
                // accepting continues while the pool is busy.
                BeginAccept();
                Socket socket = aArgs.AcceptSocket;
                aArgs.AcceptSocket = null;
                // Blocks this accept thread while all iMaxConnections sessions are in use.
                iTcpSessionSemaphore.WaitOne();
                TcpSession session;
                lock (iFreeSessions)
                {
                    session = iFreeSessions.Pop();
                }
                session.Run(socket, SessionComplete);
            }
            else if (aArgs.SocketError != SocketError.OperationAborted)
            {
                // A single failed accept (e.g. the client reset first) on an open listener is
                // replaced, so the server goes on accepting.
                BeginAccept();
            }
            // The args are recycled whether the accept succeeded or failed. An accept aborted by
            // closing the listener does not post a new one, which ends the accept loop.
            lock (iAcceptEventArgs)
            {
                iAcceptEventArgs.Push(aArgs);
            }
            iAcceptSemaphore.Release();
        }

        private void SessionComplete(TcpSession aSession)
        {
            lock (iFreeSessions)
            {
                iFreeSessions.Push(aSession);
            }
            iTcpSessionSemaphore.Release();
        }

        ///  <summary>
        /// Get the network endpoint which the server is listening on
        /// </summary>
        public IPEndPoint Endpoint
        {
            get { return iListenSocket.LocalEndPoint as IPEndPoint; }
        }

        /// <summary>
        /// Close the listen socket and all sessions, waiting for outstanding accepts and sessions to complete.
        /// </summary>
        public void Dispose()
        {
            iListenSocket.Close();

            // close the listen socket first and then cancel the sessions.
            iCancellationTokenSource.Cancel();

            // Force all async accepts to wait for completion
            for (int i = 0; i < kMaxAcceptEventArgs; i++)
            {
                iAcceptSemaphore.WaitOne();
                lock (iAcceptEventArgs)
                {
                    iAcceptEventArgs.Pop().Dispose();
                }
            }

            foreach (TcpSession session in iSessions)
            {
                session.Close();
            }
            // Force all sessions to wait for completion
            for (int i = 0; i < iMaxConnections; i++)
            {
                iTcpSessionSemaphore.WaitOne();
                TcpSession session;
                lock (iFreeSessions)
                {
                    session = iFreeSessions.Pop();
                }
                session.Dispose();
                iSessions.Remove(session);
            }
            iAcceptSemaphore.Dispose();
            iTcpSessionSemaphore.Dispose();
            iCancellationTokenSource.Dispose();
        }
    }
}
