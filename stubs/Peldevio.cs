// Stand-in for the maker's Peldevio.Core and Peldevio.AppSupport libraries, which can't be had: a small
// working replacement with only the members the program (Songbox.exe) and the service call. Options come
// from <DataPath>/Options.txt (key=value lines) and then the command line (key=value arguments); the user
// log is <LogPath>/UserLog.txt; a crash report (DebugReport) is written to the log folder instead of being
// posted; the update check (AutoUpdate) reads a feed location from the options and, with none, reports
// no update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Peldevio.Core
{
    public interface IAssemblyInfo
    {
        Version Version { get; }
    }

    public class AssemblyInfo : IAssemblyInfo
    {
        private readonly Assembly iAssembly;

        public AssemblyInfo(Assembly aAssembly)
        {
            iAssembly = aAssembly;
        }

        public Version Version
        {
            get { return iAssembly.GetName().Version; }
        }
    }

    public interface ISystemInfo
    {
        DirectoryInfo DataPath { get; }
        DirectoryInfo LogPath { get; }
    }

    public class SystemInfo
    {
        public SystemInfo(IAssemblyInfo aAssemblyInfo)
        {
        }
    }

    public class InvokerNonMainThread
    {
    }

    public class CrashLog
    {
        private readonly Exception iException;

        public CrashLog(Exception aException)
        {
            iException = aException;
        }

        public override string ToString()
        {
            return iException.ToString();
        }
    }

    public interface ICrashLogDumper
    {
        void Dump(CrashLog aCrashLog);
    }

    public class PrivacyOptions
    {
        private readonly Helper iHelper;

        internal PrivacyOptions(Helper aHelper)
        {
            iHelper = aHelper;
        }

        public bool CrashData
        {
            get { return iHelper.GetOption("CrashData") == "true"; }
            set { iHelper.SetOption("CrashData", value ? "true" : "false"); }
        }

        public bool UsageLogging
        {
            get { return iHelper.GetOption("UsageLogging") == "true"; }
            set { iHelper.SetOption("UsageLogging", value ? "true" : "false"); }
        }
    }

    public interface IHelper
    {
        IAssemblyInfo AssemblyInfo { get; }
        PrivacyOptions PrivacyOptions { get; }
        void AddCrashLogDumper(ICrashLogDumper aDumper);
        void ProcessOptionsFileAndCommandLine();
        string GetOption(string aKey);
        void SetOption(string aKey, string aValue);
    }

    public class Helper : IHelper
    {
        private readonly string[] iArgs;
        private readonly IAssemblyInfo iAssemblyInfo;
        private readonly string iOptionsPath;
        private readonly List<ICrashLogDumper> iDumpers = new List<ICrashLogDumper>();
        private readonly Dictionary<string, string> iOptions = new Dictionary<string, string>();
        private readonly object iLock = new object();

        public Helper(string[] aArgs, IAssemblyInfo aAssemblyInfo, ISystemInfo aSystemInfo, Peldevio.AppSupport.NetworkInfo aNetworkInfo, InvokerNonMainThread aInvoker)
        {
            iArgs = aArgs;
            iAssemblyInfo = aAssemblyInfo;
            iOptionsPath = Path.Combine(aSystemInfo.DataPath.FullName, "Options.txt");
            UserLog.iPath = Path.Combine(aSystemInfo.LogPath.FullName, "UserLog.txt");
            PrivacyOptions = new PrivacyOptions(this);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Dump(new CrashLog(e.ExceptionObject as Exception));
        }

        public IAssemblyInfo AssemblyInfo
        {
            get { return iAssemblyInfo; }
        }

        public PrivacyOptions PrivacyOptions { get; private set; }

        public void AddCrashLogDumper(ICrashLogDumper aDumper)
        {
            lock (iLock)
            {
                iDumpers.Add(aDumper);
            }
        }

        public void ProcessOptionsFileAndCommandLine()
        {
            ReloadOptions();
        }

        public void ReloadOptions()
        {
            lock (iLock)
            {
                iOptions.Clear();
                if (File.Exists(iOptionsPath))
                {
                    foreach (string line in File.ReadAllLines(iOptionsPath))
                    {
                        Add(line);
                    }
                }
                foreach (string arg in iArgs)
                {
                    Add(arg);
                }
            }
        }

        public string GetOption(string aKey)
        {
            lock (iLock)
            {
                string value;
                return iOptions.TryGetValue(aKey, out value) ? value : null;
            }
        }

        public void SetOption(string aKey, string aValue)
        {
            lock (iLock)
            {
                iOptions[aKey] = aValue;
                Directory.CreateDirectory(Path.GetDirectoryName(iOptionsPath));
                var lines = new List<string>();
                foreach (var option in iOptions)
                {
                    lines.Add(option.Key + "=" + option.Value);
                }
                File.WriteAllLines(iOptionsPath, lines);
            }
        }

        private void Add(string aLine)
        {
            int equals = aLine.IndexOf('=');
            if (equals > 0)
            {
                iOptions[aLine.Substring(0, equals).Trim()] = aLine.Substring(equals + 1).Trim();
            }
        }

        private void Dump(CrashLog aCrashLog)
        {
            UserLog.WriteLine(aCrashLog.ToString());
            lock (iLock)
            {
                foreach (ICrashLogDumper dumper in iDumpers)
                {
                    dumper.Dump(aCrashLog);
                }
            }
        }
    }

    public static class UserLog
    {
        internal static string iPath;
        private static readonly object iLock = new object();

        public static void WriteLine(string aLine)
        {
            Console.WriteLine(aLine);
            lock (iLock)
            {
                if (iPath != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(iPath));
                        File.AppendAllText(iPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + aLine + System.Environment.NewLine);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stand-in for the crash-report receiver: the report is written to the log folder, not posted.
    /// </summary>
    public class DebugReport
    {
        private readonly string iDescription;

        public DebugReport(string aDescription)
        {
            iDescription = aDescription;
        }

        public void Post(string aTitle, string aBody)
        {
            string folder = Path.GetDirectoryName(UserLog.iPath);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "DebugReport-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt"), aTitle + System.Environment.NewLine + iDescription + System.Environment.NewLine + aBody);
        }
    }

    public class AutoUpdateModel
    {
        public enum EState
        {
            NoUpdate,
            UpdateAvailable,
            Failed
        }

        public AutoUpdateModel(EState aState)
        {
            State = aState;
        }

        public EState State { get; private set; }
    }

    public interface IViewAutoUpdate
    {
    }

    /// <summary>
    /// Stand-in for the maker's update feed server: the feed is a local file or file:// URI named by the option
    /// "UpdateFeed" (the "UpdateFeedBeta" one when taking betas), holding the newest version number. With no feed
    /// there is no update.
    /// </summary>
    public static class AutoUpdate
    {
        public static AutoUpdateModel Check(IHelper aHelper, bool aBeta)
        {
            string feed = aHelper.GetOption(aBeta ? "UpdateFeedBeta" : "UpdateFeed");
            if (string.IsNullOrEmpty(feed))
            {
                return new AutoUpdateModel(AutoUpdateModel.EState.NoUpdate);
            }
            try
            {
                string path = feed.StartsWith("file://") ? new Uri(feed).LocalPath : feed;
                Version newest = new Version(File.ReadAllText(path).Trim());
                bool newer = newest > aHelper.AssemblyInfo.Version;
                return new AutoUpdateModel(newer ? AutoUpdateModel.EState.UpdateAvailable : AutoUpdateModel.EState.NoUpdate);
            }
            catch (Exception e)
            {
                UserLog.WriteLine("Update check failed: " + e.Message);
                return new AutoUpdateModel(AutoUpdateModel.EState.Failed);
            }
        }
    }
}

namespace Peldevio.AppSupport
{
    public class NetworkInfo
    {
    }
}
