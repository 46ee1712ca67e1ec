using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The media server's log: daily files under &lt;dataRoot&gt;/Log, written through a LogManager
    /// with the model as the app name. Writes before Open or after Close are dropped.
    /// </summary>
    public static class Log
    {
        private class Entry : ILogEntry
        {
            private readonly Os.App.ILogEntry iEntry;

            public Entry(Os.App.ILogEntry aEntry)
            {
                iEntry = aEntry;
            }

            public DateTime Timestamp { get { return iEntry.Timestamp; } }

            public string Type { get { return iEntry.Type; } }

            public string Message { get { return iEntry.Message; } }
        }

        private static readonly object iLock = new object();
        private static LogManager iLogManager;
        private static string iApp;

        public static void Open(string aDataRoot, string aManufacturer, string aModel)
        {
            lock (iLock)
            {
                // One log per process: a log still open is closed, so its file is not held.
                if (iLogManager != null)
                {
                    iLogManager.Dispose();
                }

                iLogManager = new LogManager(aDataRoot);
                iApp = aModel;
            }
        }

        public static void Write(string aType, string aFormat, params object[] aArgs)
        {
            lock (iLock)
            {
                if (iLogManager != null)
                {
                    // Callers also pass ready-made text (exception text, names) with no arguments.
                    string message = aArgs.Length == 0 ? aFormat : string.Format(aFormat, aArgs);
                    iLogManager.Write(aType, message, Os.App.LogSeverity.Info, iApp, DateTime.Now);
                }
            }
        }

        public static IEnumerable<ILogEntry> Read()
        {
            lock (iLock)
            {
                if (iLogManager == null)
                {
                    return new ILogEntry[0];
                }

                return iLogManager.Read().Select(e => (ILogEntry)new Entry(e)).ToList();
            }
        }

        public static void Close()
        {
            lock (iLock)
            {
                if (iLogManager != null)
                {
                    iLogManager.Dispose();
                    iLogManager = null;
                }
            }
        }
    }
}
