using System;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Written and read back by name, so the names are part of the log file format.
    /// </summary>
    public enum LogSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }

    public interface ILogEntry
    {
        DateTime Timestamp { get; }
        string App { get; }
        LogSeverity Severity { get; }
        string Type { get; }
        string Message { get; }
    }

    public interface ILogWriter
    {
        void Write(string aType, string aMessage, LogSeverity aSeverity, string aApp, DateTime aTimestamp);
    }

    public interface ILogReader
    {
        TimeSpan MaxHistory { get; }
        IEnumerable<ILogEntry> Read();
    }

    /// <summary>
    /// Writes log entries for one app.
    /// </summary>
    public interface ILogHandler
    {
        void Write(string aType, string aMessage, LogSeverity aSeverity);
        void LogInfo(string aType, string aMessage);
        void LogWarning(string aType, string aMessage);
        void LogError(string aType, string aMessage);
        void LogCritical(string aType, string aMessage);
    }
}
