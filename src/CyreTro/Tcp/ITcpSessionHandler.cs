/*
 * Serves one connection through its stream, calling back once finished.
 */
using System;

namespace CyreTro.Tcp
{
    public interface ITcpSessionHandler
    {
        void Process(ITcpStream aStream, Action aCallback);
    }
}
