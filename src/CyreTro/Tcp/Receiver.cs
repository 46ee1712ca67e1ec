using System;
using System.Collections.Generic;
using System.IO;

namespace CyreTro.Tcp
{
    /// <summary>
    /// Gathers received buffers until a read is satisfied. Bytes past what the read needs are left
    /// in Excess. The callback gets the gathered segments and their total length, or (null, 0) at
    /// end of stream.
    /// </summary>
    internal abstract class Receiver
    {
        private readonly Action<IEnumerable<byte[]>, int> iCallback;
        protected readonly List<byte[]> iSegments;
        protected int iTotal;

        protected Receiver(Action<IEnumerable<byte[]>, int> aCallback)
        {
            iCallback = aCallback;
            iSegments = new List<byte[]>();
        }

        /// <summary>
        /// Returns true when the read is satisfied.
        /// </summary>
        public abstract bool Add(byte[] aBuffer);

        public byte[] Excess { get; protected set; }

        public void InvokeCallback()
        {
            iCallback(iSegments, iTotal);
        }

        public void InvokeEndOfStream()
        {
            iCallback(null, 0);
        }

        protected void AddSegment(byte[] aBuffer, int aOffset, int aCount)
        {
            if (aOffset == 0 && aCount == aBuffer.Length)
            {
                iSegments.Add(aBuffer);
            }
            else
            {
                byte[] segment = new byte[aCount];
                Array.Copy(aBuffer, aOffset, segment, 0, aCount);
                iSegments.Add(segment);
            }
            iTotal += aCount;
        }

        protected void SetExcess(byte[] aBuffer, int aOffset)
        {
            int count = aBuffer.Length - aOffset;
            if (count > 0)
            {
                byte[] excess = new byte[count];
                Array.Copy(aBuffer, aOffset, excess, 0, count);
                Excess = excess;
            }
        }
    }

    /// <summary>
    /// Satisfied by exactly aBytes bytes.
    /// </summary>
    internal class ReceiverExact : Receiver
    {
        private readonly int iBytes;

        public ReceiverExact(Action<IEnumerable<byte[]>, int> aCallback, int aBytes)
            : base(aCallback)
        {
            iBytes = aBytes;
        }

        public override bool Add(byte[] aBuffer)
        {
            int count = Math.Min(aBuffer.Length, iBytes - iTotal);
            AddSegment(aBuffer, 0, count);
            SetExcess(aBuffer, count);
            return iTotal == iBytes;
        }
    }

    /// <summary>
    /// Satisfied by the first data received, up to aBytes bytes.
    /// </summary>
    internal class ReceiverAtMost : Receiver
    {
        private readonly int iBytes;

        public ReceiverAtMost(Action<IEnumerable<byte[]>, int> aCallback, int aBytes)
            : base(aCallback)
        {
            iBytes = aBytes;
        }

        public override bool Add(byte[] aBuffer)
        {
            int count = Math.Min(aBuffer.Length, iBytes);
            AddSegment(aBuffer, 0, count);
            SetExcess(aBuffer, count);
            return true;
        }
    }

    /// <summary>
    /// Satisfied by the bytes up to a separator. The separator is consumed and not passed on.
    /// </summary>
    internal class ReceiverUntil : Receiver
    {
        private readonly byte iSeparator;

        public ReceiverUntil(Action<IEnumerable<byte[]>, int> aCallback, byte aSeparator)
            : base(aCallback)
        {
            iSeparator = aSeparator;
        }

        public override bool Add(byte[] aBuffer)
        {
            int index = Array.IndexOf(aBuffer, iSeparator);
            if (index < 0)
            {
                AddSegment(aBuffer, 0, aBuffer.Length);
                return false;
            }
            AddSegment(aBuffer, 0, index);
            SetExcess(aBuffer, index + 1);
            return true;
        }
    }

    /// <summary>
    /// Satisfied by an empty line. Each header line before it becomes one segment without its CR
    /// LF; what follows the empty line is left in Excess. Empty lines before the first header line
    /// are skipped.
    /// </summary>
    internal class ReceiverHeaders : Receiver
    {
        private const byte kNewline = 0x0A;
        private const byte kCarriageReturn = 0x0D;

        private readonly MemoryStream iLine;

        public ReceiverHeaders(Action<IEnumerable<byte[]>, int> aCallback)
            : base(aCallback)
        {
            iLine = new MemoryStream();
        }

        public override bool Add(byte[] aBuffer)
        {
            for (int i = 0; i < aBuffer.Length; i++)
            {
                byte value = aBuffer[i];
                if (value != kNewline)
                {
                    iLine.WriteByte(value);
                    continue;
                }
                byte[] line = iLine.ToArray();
                iLine.SetLength(0);
                int count = line.Length;
                if (count > 0 && line[count - 1] == kCarriageReturn)
                {
                    count--;
                }
                if (count > 0)
                {
                    AddSegment(line, 0, count);
                }
                else if (iSegments.Count > 0)
                {
                    SetExcess(aBuffer, i + 1);
                    return true;
                }
            }
            return false;
        }
    }
}
