/*
 * Runs one pooled TCP connection: Run attaches a socket and starts the handler, which reads and
 * writes through the ITcpStream methods here. Incoming buffers arrive through ProcessReceive and
 * either wait in iReceiveQueue or go straight to the one pending Receiver that a read call parked.
 * Writes are split into pieces no larger than the send region and queued on iSendQueue, which
 * calls BeginSend to copy each piece into the shared buffer and send it, with ProcessSend
 * reporting completion. When the handler finishes, the output is flushed, the socket disposed and
 * the owner's callback given the session back for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CyreTro.Tcp
{
    internal class TcpSession : ITcpStream, IDisposable
    {
        private const byte kNewline = 0x0A;             // ASCII line feed
        private const byte kCarriageReturn = 0x0D;      // ASCII carriage return
        private const int kMaxSendQueueBytes = 8388608;

        /// <summary>
        /// Passed with every buffer to the monitor so its traffic can be told apart from other
        /// sessions'.
        /// </summary>
        private readonly uint iId;
        private readonly ITcpMonitor iMonitor;
        // constructor args
        private readonly ITcpSessionHandler iTcpSessionHandler;
        private readonly CancellationToken iCancellationToken;
        /// <summary>
        /// Offsets and lengths of this session's private receive and send regions inside the buffer
        /// shared by all sessions.
        /// </summary>
        private readonly int iReceiveOffset;
        private readonly int iReceiveCount;
        private readonly int iSendOffset;
        /// <summary>
        /// Also caps each queued write segment, so every segment BeginSend copies fits the send
        /// region.
        /// </summary>
        private readonly int iSendCount;
        // receive
        private readonly SocketAsyncEventArgs iReceiveEventArgs;
        // send
        private readonly SocketAsyncEventArgs iSendEventArgs;
        // receive and close shared state
        private readonly LinkedList<byte[]> iReceiveQueue;
        // send
        private readonly SendQueue iSendQueue;
        // complete sharing
        private TcpSocket iSocket;
        /// <summary>
        /// Guards iSocket, which Close can reach from another thread while Run or FlushComplete
        /// replaces it.
        /// </summary>
        private object iSocketLock;
        private Action<TcpSession> iCallback;
        /// <summary>
        /// The single read waiting for more data; set by Read only when the queue is empty, cleared
        /// by ProcessReceive once satisfied or by ProcessClose. Guarded by the iReceiveQueue lock.
        /// </summary>
        private Receiver iReceiver;
        /// <summary>
        /// True while there is no open connection; a read that finds the queue empty and this set
        /// ends with end-of-stream instead of waiting.
        /// </summary>
        private bool iClosed;

        public TcpSession(uint aId, ITcpMonitor aMonitor,
            ITcpSessionHandler aTcpSessionHandler, CancellationToken aCancellationToken,
            byte[] aBuffer, int aReceiveOffset, int aReceiveCount, int aSendOffset, int aSendCount)
        {
            iId = aId;
            iMonitor = aMonitor;
            iTcpSessionHandler = aTcpSessionHandler;
            iCancellationToken = aCancellationToken;
            iReceiveOffset = aReceiveOffset;
            iReceiveCount = aReceiveCount;
            iSendOffset = aSendOffset;
            iSendCount = aSendCount;
            iReceiveEventArgs = new SocketAsyncEventArgs();
            // The receive args stay bound to this session's receive region for their whole life.
            iReceiveEventArgs.SetBuffer(aBuffer, iReceiveOffset, iReceiveCount);

            iSendEventArgs = new SocketAsyncEventArgs();
            // Attaching the array now, with zero length, lets BeginSend later re-point the args
            // with the offset-and-count overload of SetBuffer, which needs a buffer already set.
            iSendEventArgs.SetBuffer(aBuffer, 0, 0);

            iReceiveQueue = new LinkedList<byte[]>();

            iSendQueue = new SendQueue(kMaxSendQueueBytes, BeginSend);

            iSocketLock = new object();
            // Starts closed, so a read on a session that has not been run reports end-of-stream at
            // once.
            iClosed = true;
        }

        public void Run(Socket aSocket, Action<TcpSession> aCallback)
        {
            // State is set before the handler starts so that Close and the socket callbacks see
            // the new connection.
            lock (iSocketLock)
            {
                iClosed = false;
                iCallback = aCallback;
                iSocket = new TcpSocket(aSocket, iSendEventArgs, iReceiveEventArgs, ProcessSend, ProcessReceive, ProcessClose);
            }
            try
            {
                // The handler calls HandlerComplete when done; if it throws synchronously instead,
                // the catch runs it so the session is still flushed and handed back.
                iTcpSessionHandler.Process(this, HandlerComplete);
            }
            catch (Exception)
            {
                HandlerComplete();
            }
        }

        public void Close()
        {
            lock (iSocketLock)
            {
                if (iSocket != null)
                {
                    // Idle sessions have a null socket, since FlushComplete clears it, so Close
                    // does nothing for them.
                    iSocket.Close();
                }
            }
        }

        private void HandlerComplete()
        {
            // Queued output is sent before teardown; FlushComplete runs once the flush reports
            // done.
            iSendQueue.Flush(FlushComplete);
        }

        private void FlushComplete()
        {
            iSendQueue.Clear(SocketError.Success);
            lock (iSocketLock)
            {
                // Nulling the socket under the lock makes a later Close a no-op.
                iSocket.Dispose();
                iSocket = null;
            }
            // Invoked last, because the owner may hand the session to a new Run as soon as this
            // returns; TcpServer pushes it back on its free stack here.
            iCallback.Invoke(this);
        }

        private void ProcessReceive(byte[] aBuffer)
        {
            iMonitor.Receive(iId, aBuffer);
            Receiver receiver = null;
            lock (iReceiveQueue)
            {
                if (iReceiver != null)
                {
                    // Add returns true once the receiver has all it needs; bytes it did not use
                    // come back as Excess. The queue is empty whenever a receiver is parked, so
                    // appending the excess keeps byte order.
                    if (iReceiver.Add(aBuffer))
                    {
                        if (iReceiver.Excess != null)
                        {
                            iReceiveQueue.AddLast(iReceiver.Excess);
                        }
                        receiver = iReceiver;
                        iReceiver = null;
                    }
                }
                else
                {
                    iReceiveQueue.AddLast(aBuffer);
                }
            }
            if (receiver != null)
            {
                // Called outside the lock so the handler's code, which may start its next read,
                // does not run while holding it.
                receiver.InvokeCallback();
            }
        }

        private void ProcessClose()
        {
            Receiver receiver = null;
            lock (iReceiveQueue)
            {
                // Later reads find the queue empty and closed, so they end at once; queued unread
                // data and unsent output are dropped.
                iClosed = true;
                iReceiveQueue.Clear();
                iSendQueue.Clear(SocketError.ConnectionReset);
                receiver = iReceiver;
                iReceiver = null;
            }
            if (receiver != null)
            {
                // The parked read, if any, learns of the close through end-of-stream rather than
                // waiting forever.
                receiver.InvokeEndOfStream();
            }
        }

        private bool BeginSend()
        {
            // Returns false when there is nothing to send, and also when the send fails to start;
            // true means a send is in flight and ProcessSend will report it.
            byte[] buffer = iSendQueue.Read();
            if (buffer == null)
            {
                return false;
            }
            // Relies on every queued buffer being at most iSendCount bytes long, which the Write
            // methods ensure by splitting.
            Array.Copy(buffer, 0, iSendEventArgs.Buffer, iSendOffset, buffer.Length);
            iMonitor.Send(iId, buffer);
            iSendEventArgs.SetBuffer(iSendOffset, buffer.Length);
            try
            {
                iSocket.SendAsync();
            }
            catch (SocketException e)
            {
                // A send that fails to start is reported to the queue with its error code, as a
                // completed send would be.
                iSendQueue.SendComplete(e.SocketErrorCode);
                return false;
            }
            return true;
        }

        private void ProcessSend()
        {
            iSendQueue.SendComplete(iSendEventArgs.SocketError);
        }

        private void Read(Receiver aReceiver)
        {
            while (true)
            {
                byte[] buffer;
                lock (iReceiveQueue)
                {
                    // An empty queue parks the receiver for ProcessReceive when the connection is
                    // open, or breaks out to end-of-stream when closed.
                    if (iReceiveQueue.Count == 0)
                    {
                        if (iClosed)
                        {
                            break;
                        }
                        iReceiver = aReceiver;
                        return;
                    }
                    buffer = iReceiveQueue.First();
                    iReceiveQueue.RemoveFirst();
                }
                if (aReceiver.Add(buffer))
                {
                    if (aReceiver.Excess != null)
                    {
                        lock (iReceiveQueue)
                        {
                            // Leftover bytes go back to the front so the next read sees them
                            // before any later data.
                            iReceiveQueue.AddFirst(aReceiver.Excess);
                        }
                    }
                    aReceiver.InvokeCallback();
                    return;
                }
            }
            // Reached only through the break above, when the connection closed before the receiver
            // was satisfied.
            aReceiver.InvokeEndOfStream();
        }

        /// <summary>
        /// Joins received segments into one array of aTotal bytes, their combined length. No
        /// segments yields an empty array, and a single segment is returned as is without a copy;
        /// for example segments of 3 and 5 bytes with aTotal 8 give a new 8-byte array.
        /// </summary>
        private byte[] Concatenate(IEnumerable<byte[]> aSegments, int aTotal)
        {
            int count = aSegments.Count();
            if (count == 0)
            {
                return new byte[0];
            }
            if (count == 1)
            {
                return aSegments.First();
            }
            byte[] buffer = new byte[aTotal];
            int offset = 0;
            foreach (byte[] segment in aSegments)
            {
                Array.Copy(segment, 0, buffer, offset, segment.Length);
                offset += segment.Length;
            }
            return buffer;
        }

        /// <summary>
        /// Copies the segments end to end into the caller's array starting at aOffset, so the
        /// caller must leave room for all of them from there.
        /// </summary>
        private void Concatenate(IEnumerable<byte[]> aSegments, int aTotal, byte[] aBuffer, int aOffset)
        {
            int offset = aOffset;
            foreach (byte[] segment in aSegments)
            {
                Array.Copy(segment, 0, aBuffer, offset, segment.Length);
                offset += segment.Length;
            }
        }

        /// <summary>
        /// Lazy: each segment is decoded as ASCII into one string only when the caller enumerates
        /// the result.
        /// </summary>
        private IEnumerable<string> Stringify(IEnumerable<byte[]> aSegments)
        {
            foreach (byte[] segment in aSegments)
            {
                yield return ASCIIEncoding.ASCII.GetString(segment);
            }
        }

        /// <summary>
        /// Decodes the segments into one string, dropping a carriage return that ends the last
        /// segment; for example a last segment holding "abc" followed by a carriage return gives
        /// "abc", and one holding only a carriage return adds nothing. Each segment is decoded
        /// separately.
        /// </summary>
        private string ConcatenateLine(IEnumerable<byte[]> aSegments, int aTotal, Encoding aEncoding)
        {
            int count = aSegments.Count();
            if (count == 0)
            {
                return String.Empty;
            }
            if (count == 1)
            {
                byte[] segment = aSegments.First();
                int last = segment.Length;
                if (last == 0)
                {
                    return String.Empty;
                }
                if (segment[last - 1] == kCarriageReturn)
                {
                    if ((last -= 1) == 0)
                    {
                        return String.Empty;
                    }
                    return aEncoding.GetString(segment, 0, last);
                }
                return aEncoding.GetString(segment);
            }

            StringBuilder builder = new StringBuilder(aTotal);
            // All but the last segment are appended whole; only the last can end in the carriage
            // return.
            foreach (byte[] segment in aSegments.Take(count - 1))
            {
                builder.Append(aEncoding.GetString(segment));
            }
            {
                byte[] segment = aSegments.Last();
                int last = segment.Length;
                if (last == 0)
                {
                    return builder.ToString();
                }
                if (segment[last - 1] == kCarriageReturn)
                {
                    if ((last -= 1) == 0)
                    {
                        return builder.ToString();
                    }
                    builder.Append(aEncoding.GetString(segment, 0, last));
                    return builder.ToString();
                }
                builder.Append(aEncoding.GetString(segment));
                return builder.ToString();
            }
        }

        private void WriteLine(byte[] aValue, byte[] aNewline)
        {
            Write(aValue);
            // The terminator is queued after the value so both go out in order.
            iSendQueue.Write(aNewline);
        }

        public CancellationToken CancellationToken
        {
            get
            {
                return iCancellationToken;
            }
        }

        public void Write(byte[] aBuffer)
        {
            if (aBuffer == null)
            {
                return;
            }
            // Null and empty buffers queue nothing. A buffer longer than iSendCount is copied into
            // pieces of at most iSendCount bytes; with a send region of 262144 bytes, a
            // 600000-byte buffer becomes pieces of 262144, 262144 and 75712. Shorter buffers are
            // queued without a copy.
            int count = aBuffer.Length;
            if (count > iSendCount)
            {
                int offset = 0;
                while (count > iSendCount)
                {
                    byte[] segment = new byte[iSendCount];
                    Array.Copy(aBuffer, offset, segment, 0, iSendCount);
                    iSendQueue.Write(segment);
                    offset += iSendCount;
                    count -= iSendCount;
                }
                if (count > 0)
                {
                    byte[] segment = new byte[count];
                    Array.Copy(aBuffer, offset, segment, 0, count);
                    iSendQueue.Write(segment);
                }
            }
            else if (count > 0)
            {
                iSendQueue.Write(aBuffer);
            }
        }

        public void Write(IEnumerable<byte[]> aBuffers)
        {
            if (aBuffers != null)
            {
                // A null sequence writes nothing; each element goes through the splitting Write.
                foreach (byte[] buffer in aBuffers)
                {
                    Write(buffer);
                }
            }
        }

        public void Write(byte[] aBuffer, int aOffset, int aBytes)
        {
            if (aBuffer == null)
            {
                return;
            }
            // Works like the whole-buffer Write over the range from aOffset; with aOffset 10,
            // aBytes 300000 and iSendCount 262144, the pieces cover offsets 10 to 262153 and then
            // 37856 bytes from 262154.
            int count = aBytes;
            if (count > iSendCount)
            {
                int offset = aOffset;
                while (count > iSendCount)
                {
                    byte[] segment = new byte[iSendCount];
                    Array.Copy(aBuffer, offset, segment, 0, iSendCount);
                    iSendQueue.Write(segment);
                    offset += iSendCount;
                    count -= iSendCount;
                }
                if (count > 0)
                {
                    byte[] segment = new byte[count];
                    Array.Copy(aBuffer, offset, segment, 0, count);

                    iSendQueue.Write(segment);
                }
            }
            else
            {
                if (count > 0)
                {
                    // A whole buffer is queued without a copy, so the caller must not reuse it
                    // until it has been sent.
                    if (aOffset == 0 && count == aBuffer.Length)
                    {
                        iSendQueue.Write(aBuffer);
                    }
                    else
                    {
                        byte[] segment = new byte[count];
                        Array.Copy(aBuffer, aOffset, segment, 0, count);

                        iSendQueue.Write(segment);
                    }
                }
            }
        }

        public void WriteLineCrLf(string aValue, Encoding aEncoding)
        {
            // A null or empty value writes nothing, not even the line terminator.
            if (aValue != null && aValue.Length > 0)
            {
                Write(aEncoding.GetBytes(aValue));
                iSendQueue.Write(new byte[] { kCarriageReturn, kNewline });
            }
        }

        public void WriteLineLf(string aValue, Encoding aEncoding)
        {
            if (aValue != null && aValue.Length > 0)
            {
                Write(aEncoding.GetBytes(aValue));
                iSendQueue.Write(new byte[] { kNewline });
            }
        }

        public void Flush()
        {
            // Blocks the calling thread until the send queue reports that everything queued so far
            // has been handled.
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                iSendQueue.Flush(
                    delegate
                    {
                        done.Set();
                    }
                );
                done.WaitOne();
            }
        }

        public void ReadHeaders(Action<IEnumerable<string>> aCallback)
        {
            Read(new ReceiverHeaders(
                delegate(IEnumerable<byte[]> segments, int total)
                {
                    // Null segments mean end-of-stream, passed on to the caller as null.
                    if (segments == null)
                    {
                        aCallback.Invoke(null);
                    }
                    else
                    {
                        aCallback.Invoke(Stringify(segments));
                    }
                }
              )
            );
        }

        public void ReadExact(Action<byte[]> aCallback, int aBytes)
        {
            Read(new ReceiverExact(
                delegate(IEnumerable<byte[]> segments, int total)
                {
                    if (segments == null)
                    {
                        aCallback.Invoke(null);
                    }
                    else
                    {
                        // The joined array comes back as is when it was a single received segment.
                        aCallback.Invoke(Concatenate(segments, total));
                    }
                }, aBytes
              )
            );
        }

        public void ReadAtMost(Action<int> aCallback, byte[] aBuffer, int aOffset, int aBytes)
        {
            Read(new ReceiverAtMost(
                delegate(IEnumerable<byte[]> segments, int total)
                {
                    if (segments == null)
                    {
                        // End-of-stream is reported as zero bytes read; otherwise the received
                        // bytes are copied into the caller's array and their count reported.
                        aCallback.Invoke(0);
                    }
                    else
                    {
                        Concatenate(segments, total, aBuffer, aOffset);
                        aCallback.Invoke(total);
                    }
                }, aBytes
              )
            );
        }

        public void ReadUntil(Action<byte[]> aCallback, byte aSeparator)
        {
            Read(new ReceiverUntil(
                delegate(IEnumerable<byte[]> segments, int total)
                {
                    if (segments == null)
                    {
                        aCallback.Invoke(null);
                    }
                    else
                    {
                        aCallback.Invoke(Concatenate(segments, total));
                    }
                }, aSeparator
              )
            );
        }

        public void ReadLine(Action<string> aCallback, Encoding aEncoding)
        {
            // Lines are split on line feed alone; ConcatenateLine then strips a trailing carriage
            // return so CRLF lines come out the same as LF lines.
            Read(new ReceiverUntil(
                delegate(IEnumerable<byte[]> segments, int total)
                {
                    if (segments == null)
                    {
                        aCallback.Invoke(null);
                    }
                    else
                    {
                        aCallback.Invoke(ConcatenateLine(segments, total, aEncoding));
                    }
                }, kNewline
              )
            );
        }

        #region IDisposable Members

        /// <summary>
        /// Releases only the two args objects; the socket is disposed by FlushComplete when each
        /// connection ends.
        /// </summary>
        public void Dispose()
        {
            iReceiveEventArgs.Dispose();
            iSendEventArgs.Dispose();
        }

        #endregion
    }
}
