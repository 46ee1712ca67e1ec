/*
 * Stores typed settings in a key=value text file and exposes each one as a watchable. Each setting
 * is created through the file with parse, format, validate and default functions. ReadSettings
 * then pushes the file's values into the settings. Each Set validates the value, updates the
 * setting on the watchable thread and rewrites the whole file from every setting's current value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Lets the file read and write settings of different value types through one list.
    /// </summary>
    internal interface IWatchableSettingEntry
    {
        string Key { get; }
        string Formatted { get; }
        void Load(string aText);
    }

    /// <summary>
    /// Settings kept in one file, a line "key=value" each, and each shown as a watchable. Add
    /// every setting, then call ReadSettings; a setting missing from the file keeps its default.
    /// </summary>
    public class WatchableSettingsFile
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly string iPath;
        private readonly List<IWatchableSettingEntry> iSettings;

        public WatchableSettingsFile(IWatchableThread aWatchableThread, string aPath)
        {
            iWatchableThread = aWatchableThread;
            iPath = aPath;
            iSettings = new List<IWatchableSettingEntry>();
        }

        public WatchableSetting<T> AddSetting<T>(string aKey, Func<string, T> aParse, Func<T, string> aFormat, Func<T, T> aValidate, Func<T> aDefault)
        {
            // The default function is called once here, and its value seeds both the stored value
            // and the watchable.
            WatchableSetting<T> setting = new WatchableSetting<T>(this, iWatchableThread, aKey, aParse, aFormat, aValidate, aDefault());
            iSettings.Add(setting);
            return setting;
        }

        public void ReadSettings()
        {
            // With no file, every setting keeps its default and nothing is written.
            if (!File.Exists(iPath))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(iPath))
            {
                // The key ends at the first '=', so values may contain '=': the line "a=b=c" loads
                // "b=c" into setting a. Lines without '=' are skipped.
                int split = line.IndexOf('=');

                if (split < 0)
                {
                    continue;
                }

                string key = line.Substring(0, split);

                // Every setting with the key is loaded, and a key repeated in the file is loaded
                // once per line, in file order.
                foreach (IWatchableSettingEntry setting in iSettings)
                {
                    if (setting.Key == key)
                    {
                        setting.Load(line.Substring(split + 1));
                    }
                }
            }
        }

        internal void WriteSettings()
        {
            List<string> lines = new List<string>();

            foreach (IWatchableSettingEntry setting in iSettings)
            {
                lines.Add(setting.Key + "=" + setting.Formatted);
            }

            // Rewrites the file with one line per setting in the order the settings were added;
            // lines read earlier for unknown keys are not kept.
            File.WriteAllLines(iPath, lines);
        }
    }

    /// <summary>
    /// One setting of a WatchableSettingsFile. Set validates the value (the validator throws or
    /// returns the value to keep), updates the watchable on its thread and rewrites the file.
    /// </summary>
    public class WatchableSetting<T> : IWatchableSettingEntry
    {
        private readonly WatchableSettingsFile iFile;
        private readonly IWatchableThread iWatchableThread;
        private readonly string iKey;
        private readonly Func<string, T> iParse;
        private readonly Func<T, string> iFormat;
        private readonly Func<T, T> iValidate;
        private readonly Watchable<T> iWatchable;
        /// <summary>
        /// Guards iCurrentValue so CurrentValue can be read from any thread, while the watchable
        /// itself changes only on the watchable thread.
        /// </summary>
        private readonly object iLock;
        private T iCurrentValue;

        internal WatchableSetting(WatchableSettingsFile aFile, IWatchableThread aWatchableThread, string aKey, Func<string, T> aParse, Func<T, string> aFormat, Func<T, T> aValidate, T aValue)
        {
            iFile = aFile;
            iWatchableThread = aWatchableThread;
            iKey = aKey;
            iParse = aParse;
            iFormat = aFormat;
            iValidate = aValidate;
            iLock = new object();
            iCurrentValue = aValue;
            iWatchable = new Watchable<T>(aWatchableThread, aKey, aValue);
        }

        public IWatchable<T> Watchable
        {
            get { return iWatchable; }
        }

        public T CurrentValue
        {
            get
            {
                lock (iLock)
                {
                    return iCurrentValue;
                }
            }
        }

        public void Set(T aValue)
        {
            // Validation runs on the caller's thread before anything changes; if it throws,
            // neither the value nor the file is touched.
            T value = iValidate(aValue);

            iWatchableThread.Execute(() =>
            {
                Update(value);
                // The file is written even when the validated value equals the current one,
                // because Watchable.Update skips only the watcher calls.
                iFile.WriteSettings();
            });
        }

        private void Update(T aValue)
        {
            lock (iLock)
            {
                iCurrentValue = aValue;
            }

            iWatchable.Update(aValue);
        }

        string IWatchableSettingEntry.Key
        {
            get { return iKey; }
        }

        string IWatchableSettingEntry.Formatted
        {
            get { return iFormat(CurrentValue); }
        }

        void IWatchableSettingEntry.Load(string aText)
        {
            // Loading parses without validating, and a parse exception propagates out of
            // ReadSettings.
            T value = iParse(aText);
            iWatchableThread.Execute(() => Update(value));
        }
    }
}
