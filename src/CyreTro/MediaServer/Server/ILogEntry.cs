/*
 * One log record holding its timestamp, a type string and its message.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public interface ILogEntry
    {
        DateTime Timestamp { get; }
        string Type { get; }
        string Message { get; }
    }
}
