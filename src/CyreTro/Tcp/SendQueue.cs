using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace CyreTro.Tcp
{
    /// <summary>
    /// Queue of buffers waiting to be sent, one send in flight at a time. A Write to an idle queue
    /// starts sending through aBeginSend, which takes buffers with Read and reports each send with
    /// SendComplete. Writers block while more than aMaxBytes are queued.
    /// </summary>
    internal class SendQueue
    {
        private readonly int iMaxBytes;
        private readonly Func<bool> iBeginSend;
        private readonly object iLock;
        private readonly Queue<byte[]> iQueue;
        private readonly List<Action> iFlushes;
        private int iBytes;
        private bool iSending;

        public SendQueue(int aMaxBytes, Func<bool> aBeginSend)
        {
            iMaxBytes = aMaxBytes;
            iBeginSend = aBeginSend;
            iLock = new object();
            iQueue = new Queue<byte[]>();
            iFlushes = new List<Action>();
        }

        public void Write(byte[] aBuffer)
        {
            lock (iLock)
            {
                while (iBytes > iMaxBytes)
                {
                    Monitor.Wait(iLock);
                }
                iQueue.Enqueue(aBuffer);
                iBytes += aBuffer.Length;
                if (iSending)
                {
                    return;
                }
                iSending = true;
            }
            // Called outside the lock: aBeginSend calls back into Read and SendComplete.
            iBeginSend();
        }

        /// <summary>
        /// Returns the next buffer to send, or null when the queue is empty, which makes the queue
        /// idle and completes any waiting flushes.
        /// </summary>
        public byte[] Read()
        {
            List<Action> flushes;
            lock (iLock)
            {
                if (iQueue.Count > 0)
                {
                    byte[] buffer = iQueue.Dequeue();
                    iBytes -= buffer.Length;
                    Monitor.PulseAll(iLock);
                    return buffer;
                }
                iSending = false;
                flushes = new List<Action>(iFlushes);
                iFlushes.Clear();
            }
            foreach (Action flush in flushes)
            {
                flush();
            }
            return null;
        }

        public void SendComplete(SocketError aError)
        {
            if (aError != SocketError.Success)
            {
                Clear(aError);
            }
            iBeginSend();
        }

        /// <summary>
        /// aCallback runs once every buffer queued so far has been sent (or dropped).
        /// </summary>
        public void Flush(Action aCallback)
        {
            lock (iLock)
            {
                if (iSending)
                {
                    iFlushes.Add(aCallback);
                    return;
                }
            }
            aCallback();
        }

        /// <summary>
        /// Drops the queued buffers and releases blocked writers. Waiting flushes complete once a
        /// send in flight has finished.
        /// </summary>
        public void Clear(SocketError aError)
        {
            lock (iLock)
            {
                iQueue.Clear();
                iBytes = 0;
                Monitor.PulseAll(iLock);
            }
        }
    }
}
