/*
 * Byte-stream contract a connection handler works through: writes queue outgoing data and Flush
 * pushes it out, while each read takes a callback that later receives the result: a header block,
 * an exact count, up to a count, bytes before a separator, or a decoded line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace CyreTro.Tcp
{
    public interface ITcpStream
    {
        CancellationToken CancellationToken { get; }
        void Write(byte[] aBuffer);
        void Write(IEnumerable<byte[]> aBuffers);
        void Write(byte[] aBuffer, int aOffset, int aBytes);
        void WriteLineLf(string aValue, Encoding aEncoding);
        void WriteLineCrLf(string aValue, Encoding aEncoding);
        void Flush();
        void ReadHeaders(Action<IEnumerable<string>> aCallback);
        void ReadExact(Action<byte[]> aCallback, int aBytes);
        void ReadAtMost(Action<int> aCallback, byte[] aBuffer, int aOffset, int aBytes);
        void ReadUntil(Action<byte[]> aCallback, byte aByte);
        void ReadLine(Action<string> aCallback, Encoding aEncoding);
    }
}
