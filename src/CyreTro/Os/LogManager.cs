/*
 * Writes log lines to one file per day under DataRoot/Log and reads them all back as entries.
 * Every file operation takes iLock. Read and Clear close the current writer, work on the folder
 * and then reopen a writer through CreateLogfileLocked, which also deletes files older than
 * MaxHistory. LogHandler binds an app name to a writer and stamps each entry with the current
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.Os
{
    internal class LogEntry : ILogEntry
    {
        private readonly string iType;
        private readonly string iMessage;
        private readonly LogSeverity iSeverity;
        private readonly string iApp;
        private readonly DateTime iTimestamp;

        public LogEntry(string aType, string aMessage, LogSeverity aSeverity, string aApp, DateTime aTimestamp)
        {
            iType = aType;
            iMessage = aMessage;
            iSeverity = aSeverity;
            iApp = aApp;
            iTimestamp = aTimestamp;
        }

        public DateTime Timestamp { get { return iTimestamp; } }

        public string App { get { return iApp; } }

        public LogSeverity Severity { get { return iSeverity; } }

        public string Type { get { return iType; } }

        public string Message { get { return iMessage; } }
    }

    public class LogManager : ILogReader, ILogWriter, IDisposable
    {
        /// <summary>
        /// Files older than this many days are deleted whenever a log file is opened.
        /// </summary>
        private const int kMaxHistoryInDays = 3;

        private readonly string iLogRoot;
        private readonly object iLock;
        private readonly TimeSpan iMaxHistory;

        /// <summary>
        /// Short date string of the open file's day; Write compares it to decide when to start a
        /// new file.
        /// </summary>
        private string iDate;
        private StreamWriter iFile;

        public LogManager(string aDataRoot)
        {
            iLogRoot = Path.Combine(aDataRoot, "Log");
            iLock = new object();
            iMaxHistory = new TimeSpan(kMaxHistoryInDays, 0, 0, 0);

            if (!Directory.Exists(iLogRoot)) {
                Directory.CreateDirectory(iLogRoot);
            }

            CreateLogfileLocked(DateTime.Now);
        }

        /// <summary>
        /// The writer is closed before the folder is deleted so its file is not held open, and a
        /// fresh file is opened afterwards.
        /// </summary>
        public void Clear()
        {
            lock (iLock) {
                iFile.Dispose();
                Directory.Delete(iLogRoot, true);
                Directory.CreateDirectory(iLogRoot);
                CreateLogfileLocked(DateTime.Now);
            }
        }

        /// <summary>
        /// The caller must hold iLock, and any earlier writer must already be disposed.
        /// </summary>
        private void CreateLogfileLocked(DateTime aTimestamp)
        {
            DirectoryInfo info = new DirectoryInfo(iLogRoot);

            foreach (FileInfo file in info.GetFiles()) {
                string name = file.Name;
                DateTime date;

                // A file whose name does not parse as a date under the current culture is deleted,
                // as is one dated more than MaxHistory before now.
                if (!DateTime.TryParse(name + " 00:00:00", out date)) {
                    File.Delete(file.FullName);
                }
                else if (DateTime.Now - date > iMaxHistory) {
                    File.Delete(file.FullName);
                }
            }

            iDate = aTimestamp.ToShortDateString();

            // The name is year-month-day, zero-padded; for example month 3 and day 5 give a name
            // ending -03-05.
            string filename = string.Format("{0:D2}-{1:D2}-{2:D2}", aTimestamp.Year, aTimestamp.Month, aTimestamp.Day);
            string path = Path.Combine(iLogRoot, filename);

            // The file is opened for append, so reopening on the same day continues the existing
            // file.
            iFile = new StreamWriter(path, true);
        }

        /// <summary>
        /// Any text other than Info, Warning or Error, "Critical" included, maps to Critical.
        /// </summary>
        private LogSeverity ParseSeverity(string aValue)
        {
            if (aValue == "Info") {
                return LogSeverity.Info;
            }

            if (aValue == "Warning") {
                return LogSeverity.Warning;
            }

            if (aValue == "Error") {
                return LogSeverity.Error;
            }

            return LogSeverity.Critical;
        }

        public TimeSpan MaxHistory
        {
            get { return iMaxHistory; }
        }

        public IEnumerable<ILogEntry> Read()
        {
            DirectoryInfo info = new DirectoryInfo(iLogRoot);

            List<ILogEntry> entries = new List<ILogEntry>();

            lock (iLock) {
                // The writer is closed so every file, today's included, can be opened for reading;
                // a new writer is opened after the loop.
                iFile.Dispose();

                // Entries come back in the order the folder lists its files and the lines within
                // them; they are not sorted.
                foreach (FileInfo file in info.GetFiles()) {
                    using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read)) {
                        StreamReader reader = new StreamReader(stream);

                        while (true) {
                            string line = reader.ReadLine();

                            if (line == null) {
                                break;
                            }

                            DateTime timestamp;

                            IEnumerable<IToken> tokens = Tokeniser.Tokenise(line);

                            // A line without five tokens (such as the continuation of a
                            // multi-line message) is skipped.
                            if (tokens.Count() != 5) {
                                continue;
                            }

                            // Token positions follow the columns Write produces: time, app,
                            // severity, type, message.
                            string time = tokens.ElementAt(0).Value;
                            string type = tokens.ElementAt(3).Value;
                            string message = tokens.ElementAt(4).Value;
                            string severity = tokens.ElementAt(2).Value;
                            string app = tokens.ElementAt(1).Value;

                            // A line whose time does not parse is skipped.
                            if (tokens.Count() == 5 && DateTime.TryParse(time, out timestamp)) {
                                entries.Add(new LogEntry(type, message, ParseSeverity(severity), app, timestamp));
                            }
                        }
                    }
                }

                CreateLogfileLocked(DateTime.Now);
            }

            return entries;
        }

        public void Write(string aType, string aMessage, LogSeverity aSeverity, string aApp, DateTime aTimestamp)
        {
            try {
                lock (iLock) {
                    string date = aTimestamp.ToShortDateString();

                    // A new file starts when the entry's own timestamp falls on a different day
                    // from the open file.
                    if (date != iDate) {
                        iFile.Dispose();
                        CreateLogfileLocked(aTimestamp);
                    }

                    // Columns are date and time with milliseconds, app, severity, type, then the
                    // message in single quotes.
                    iFile.WriteLine("{0}.{1:D3}   {2,-30} {3,-10} {4,-20} '{5}'", aTimestamp.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), aTimestamp.Millisecond, aApp, aSeverity, aType, aMessage);
                }
            }
            catch {
            }
        }

        public void Dispose()
        {
            // Closes the current day's file so buffered lines reach it.
            iFile.Close();
        }
    }

    /// <summary>
    /// Writes on behalf of one app, stamping each entry with DateTime.Now; the Log methods only fix
    /// the severity.
    /// </summary>
    public class LogHandler : ILogHandler
    {
        private readonly ILogWriter iLogWriter;
        private readonly string iApp;

        public LogHandler(ILogWriter aLogWriter, string aApp)
        {
            iLogWriter = aLogWriter;
            iApp = aApp;
        }

        public void Write(string aType, string aMessage, LogSeverity aSeverity)
        {
            iLogWriter.Write(aType, aMessage, aSeverity, iApp, DateTime.Now);
        }

        public void LogInfo(string aType, string aMessage)
        {
            iLogWriter.Write(aType, aMessage, LogSeverity.Info, iApp, DateTime.Now);
        }

        public void LogWarning(string aType, string aMessage)
        {
            iLogWriter.Write(aType, aMessage, LogSeverity.Warning, iApp, DateTime.Now);
        }

        public void LogError(string aType, string aMessage)
        {
            iLogWriter.Write(aType, aMessage, LogSeverity.Error, iApp, DateTime.Now);
        }

        public void LogCritical(string aType, string aMessage)
        {
            iLogWriter.Write(aType, aMessage, LogSeverity.Critical, iApp, DateTime.Now);
        }
    }
}
