using System;
using System.Net.Sockets;
using System.Threading;

namespace CyreTro.Tcp
{
    /// <summary>
    /// One connected socket driven through a session's pooled event args. Receiving starts at
    /// construction: each chunk is handed on as a new array, and the end of the stream or an error
    /// calls aProcessClose once. Dispose returns only when the receive args are free for reuse.
    /// </summary>
    internal class TcpSocket : IDisposable
    {
        // The socket whose receive callback is running on this thread, if any.
        [ThreadStatic]
        private static TcpSocket tReceiving;

        private readonly Socket iSocket;
        private readonly SocketAsyncEventArgs iSendEventArgs;
        private readonly SocketAsyncEventArgs iReceiveEventArgs;
        private readonly Action iProcessSend;
        private readonly Action<byte[]> iProcessReceive;
        private readonly Action iProcessClose;
        private readonly ManualResetEvent iStopped;
        private int iStopping;
        private volatile bool iDisposed;

        public TcpSocket(Socket aSocket, SocketAsyncEventArgs aSend, SocketAsyncEventArgs aReceive, Action aProcessSend, Action<byte[]> aProcessReceive, Action aProcessClose)
        {
            iSocket = aSocket;
            iSendEventArgs = aSend;
            iReceiveEventArgs = aReceive;
            iProcessSend = aProcessSend;
            iProcessReceive = aProcessReceive;
            iProcessClose = aProcessClose;
            iStopped = new ManualResetEvent(false);
            iSendEventArgs.Completed += SendCompleted;
            iReceiveEventArgs.Completed += ReceiveCompleted;
            Receive(false);
        }

        /// <summary>
        /// Sends the buffer set on the send args. A SocketException means the send failed at once.
        /// </summary>
        public void SendAsync()
        {
            bool pending;
            try
            {
                pending = iSocket.SendAsync(iSendEventArgs);
            }
            catch (ObjectDisposedException)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }
            if (!pending)
            {
                // Completed at once: reported from another thread so that a long run of sends
                // does not nest.
                ThreadPool.QueueUserWorkItem(delegate { SendCompleted(null, iSendEventArgs); });
            }
        }

        private void SendCompleted(object aSender, SocketAsyncEventArgs aArgs)
        {
            int sent = aArgs.BytesTransferred;
            if (aArgs.SocketError == SocketError.Success && sent > 0 && sent < aArgs.Count)
            {
                // Part sent: send the rest before reporting.
                aArgs.SetBuffer(aArgs.Offset + sent, aArgs.Count - sent);
                try
                {
                    SendAsync();
                    return;
                }
                catch (SocketException)
                {
                }
            }
            iProcessSend();
        }

        private void ReceiveCompleted(object aSender, SocketAsyncEventArgs aArgs)
        {
            Receive(true);
        }

        private void Receive(bool aCompleted)
        {
            TcpSocket previous = tReceiving;
            tReceiving = this;
            try
            {
                while (true)
                {
                    if (aCompleted)
                    {
                        int count = iReceiveEventArgs.BytesTransferred;
                        if (iDisposed || iReceiveEventArgs.SocketError != SocketError.Success || count == 0)
                        {
                            Stop();
                            return;
                        }
                        byte[] buffer = new byte[count];
                        Array.Copy(iReceiveEventArgs.Buffer, iReceiveEventArgs.Offset, buffer, 0, count);
                        iProcessReceive(buffer);
                        if (iDisposed)
                        {
                            Stop();
                            return;
                        }
                    }
                    aCompleted = true;
                    try
                    {
                        if (iSocket.ReceiveAsync(iReceiveEventArgs))
                        {
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        Stop();
                        return;
                    }
                }
            }
            finally
            {
                tReceiving = previous;
            }
        }

        private void Stop()
        {
            if (Interlocked.Exchange(ref iStopping, 1) == 0)
            {
                iProcessClose();
                iStopped.Set();
            }
        }

        public void Close()
        {
            try
            {
                iSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            iSocket.Close();
        }

        public void Dispose()
        {
            iDisposed = true;
            Close();
            if (tReceiving == this)
            {
                // Called from within this socket's own receive callback: no receive is pending.
                Stop();
            }
            else
            {
                iStopped.WaitOne();
                iStopped.Close();
            }
            iSendEventArgs.Completed -= SendCompleted;
            iReceiveEventArgs.Completed -= ReceiveCompleted;
        }
    }
}
