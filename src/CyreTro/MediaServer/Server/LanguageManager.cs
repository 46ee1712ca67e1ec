/*
 * Combines two watchable values into a third, and keeps the language settings in a file.
 * CombinedWatchable mirrors each input, recomputes the output on its own thread whenever either
 * input changes, and watches the inputs only while its output has watchers. LanguageManager
 * creates a Language folder under the data root and registers a sort culture and an
 * ignore-articles flag in a settings file there. After reading the file it exposes each setting as
 * a watchable, a current value and a setter.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class CombinedWatchable<TIn1, TIn2, TOut> : IWatchable<TOut>
    {
        private readonly IWatchableThread iWatchableThread;

        private readonly IWatchable<TIn1> iWatchable1;
        private readonly IWatchable<TIn2> iWatchable2;

        private readonly Func<TIn1, TIn2, TOut> iCombineFunc;
        private readonly Watchable<TOut> iOutputWatchable;

        /// <summary>
        /// Number of output watchers; the input watchers exist only while this count is above zero.
        /// </summary>
        private int iWatchers;

        /// <summary>
        /// Latest copies of the input values. After construction they are written only on this
        /// object's thread, so the combine function reads these copies and not the inputs
        /// themselves.
        /// </summary>
        private TIn1 iMirroredValue1;
        private TIn2 iMirroredValue2;

        private Watcher<TIn1> iWatcher1;
        private Watcher<TIn2> iWatcher2;

        public CombinedWatchable(IWatchableThread aWatchableThread, string aId, IWatchable<TIn1> aWatchable1, IWatchable<TIn2> aWatchable2, Func<TIn1,TIn2,TOut> aCombineFunc)
        {
            // Each input's starting value is read on that input's own thread, and the two are
            // combined to give the output's starting value.
            aWatchable1.WatchableThread.Execute(() =>
            {
                iMirroredValue1 = aWatchable1.Value;
            });

            aWatchable2.WatchableThread.Execute(() =>
            {
                iMirroredValue2 = aWatchable2.Value;
            });

            iWatchableThread = aWatchableThread;

            iWatchable1 = aWatchable1;
            iWatchable2 = aWatchable2;

            iCombineFunc = aCombineFunc;

            iOutputWatchable = new Watchable<TOut>(iWatchableThread, aId, aCombineFunc(iMirroredValue1, iMirroredValue2));
        }

        /// <summary>
        /// Disposes the output first, then whichever input watchers were created.
        /// </summary>
        public void Dispose()
        {
            iOutputWatchable.Dispose();

            if (iWatcher1 != null)
            {
                iWatcher1.Dispose();
            }
            if (iWatcher2 != null)
            {
                iWatcher2.Dispose();
            }
        }

        public IWatchableThread WatchableThread
        {
            get
            {
                return iWatchableThread;
            }
        }

        /// <summary>
        /// Must run on this object's thread. The first watcher causes a subscription to both
        /// inputs, each scheduled on its input's thread; the new watcher is added to the output at
        /// once.
        /// </summary>
        public void AddWatcher(IWatcher<TOut> aWatcher)
        {
            iWatchableThread.Assert();

            bool firstWatcher = iWatchers == 0;
            iWatchers++;

            if (firstWatcher)
            {
                iWatchable1.WatchableThread.Schedule(() =>
                {
                    iWatcher1 = iWatchable1.CreateWatcher(Watchable1Updated);
                });

                iWatchable2.WatchableThread.Schedule(() =>
                {
                    iWatcher2 = iWatchable2.CreateWatcher(Watchable2Updated);
                });
            }

            iOutputWatchable.AddWatcher(aWatcher);
        }

        /// <summary>
        /// Recomputes from both mirrored values, so a change to one input is combined with the
        /// latest known value of the other.
        /// </summary>
        private void Update()
        {
            iOutputWatchable.Update(iCombineFunc(iMirroredValue1, iMirroredValue2));
        }

        /// <summary>
        /// Runs on input 1's side; the new value is passed to this object's thread before it is
        /// stored and combined.
        /// </summary>
        private void Watchable1Updated(TIn1 aNewValue)
        {
            iWatchableThread.Schedule(() =>
            {
                iMirroredValue1 = aNewValue;
                Update();
            });
        }

        private void Watchable2Updated(TIn2 aNewValue)
        {
            iWatchableThread.Schedule(() =>
            {
                iMirroredValue2 = aNewValue;
                Update();
            });
        }

        /// <summary>
        /// Reverses AddWatcher: when the count returns to zero, both input watchers are disposed on
        /// their own threads, so the inputs go unwatched while nothing watches the output.
        /// </summary>
        public void RemoveWatcher(IWatcher<TOut> aWatcher)
        {
            iWatchableThread.Assert();
            iOutputWatchable.RemoveWatcher(aWatcher);

            iWatchers--;
            bool lastWatcher = iWatchers == 0;

            if (lastWatcher)
            {
                iWatchable1.WatchableThread.Schedule(() =>
                {
                    iWatcher1.Dispose();
                });

                iWatchable2.WatchableThread.Schedule(() =>
                {
                    iWatcher2.Dispose();
                });
            }
        }

        public TOut Value
        {
            get
            {
                return iOutputWatchable.Value;
            }
        }

        public string Id
        {
            get
            {
                return iOutputWatchable.Id;
            }
        }
    }

    public class LanguageManager : ILanguageManager
    {
        /// <summary>
        /// Language folder under the given data root, created if it is missing; the settings file
        /// is kept inside it.
        /// </summary>
        private readonly string iDataRoot;
        private readonly IWatchableThread iWatchableThread;
        private readonly string iSettings;
        private readonly WatchableSettingsFile iSettingsFile;
        private readonly WatchableSetting<CultureInfo> iSortCulture;
        private readonly WatchableSetting<bool> iIgnoreArticles;
        
        public LanguageManager(string aDataRoot, IWatchableThread aWatchableThread)
        {
            iDataRoot = Path.Combine(aDataRoot, "Language");
            if (!Directory.Exists(iDataRoot))
            {
                Directory.CreateDirectory(iDataRoot);
            }
            
            iWatchableThread = aWatchableThread;
            
            iSettings = Path.Combine(iDataRoot, "settings");
            iSettingsFile = new WatchableSettingsFile(iWatchableThread, iSettings);
            
            // The delegates, in order: turn stored text into a culture, turn a culture into its
            // name for storing, reject a null culture, and supply the current culture as the
            // default.
            iSortCulture = iSettingsFile.AddSetting<CultureInfo>("sort-culture",
                    (string cultureName) =>
                    {
                        try
                        {
                            // An unknown culture name in the file falls back to the current
                            // culture instead of throwing.
                            return CultureInfo.GetCultureInfo(cultureName);
                        }
                        catch (CultureNotFoundException)
                        {
                            return CultureInfo.CurrentCulture;
                        }
                    },
                    delegate(CultureInfo culture)
                    {
                        return culture.Name;
                    },
                    delegate(CultureInfo culture)
                    {
                        if (culture == null)
                        {
                            throw new ArgumentNullException();
                        }
                        return culture;
                    },
                    delegate()
                    {
                        return CultureInfo.CurrentCulture;
                    }
            );
            
            // Same delegate order as the culture setting; both the default and an unparsable
            // stored value are true.
            iIgnoreArticles = iSettingsFile.AddSetting<bool>("ignore-articles",
                    (string stringValue) =>
                    {
                        bool value;
                        // Boolean.TryParse ignores case, so it accepts the "True" or "False" that
                        // the formatter below writes.
                        if (Boolean.TryParse(stringValue, out value))
                        {
                            return value;
                        }
                        
                        // The bad text is JSON-escaped before it is logged, and the setting then
                        // falls back to true.
                        Log.Write("language", "Bad value for ignore-articles in Language/settings file: {0}", stringValue.EncodeJsonString());
                        return true;
                    },
                    delegate(bool boolValue)
                    {
                        return boolValue.ToString();
                    },
                    delegate(bool value)
                    {
                        return value;
                    },
                    delegate()
                    {
                        return true;
                    }
            );
            
            // The file is read only after both settings are registered, so both can take their
            // stored values.
            iSettingsFile.ReadSettings();
        }
        
        #region ILanguageManager implementation
        public IWatchable<CultureInfo> WatchableSortCulture
        {
            get
            {
                return iSortCulture.Watchable;
            }
        }

        public void SetSortCulture(CultureInfo aCultureInfo)
        {
            iSortCulture.Set(aCultureInfo);
        }

        public CultureInfo CurrentSortCulture
        {
            get
            {
                return iSortCulture.CurrentValue;
            }
        }

        /// <summary>
        /// Lists every culture the framework knows, neutral ones included, whatever the saved
        /// setting is.
        /// </summary>
        public IEnumerable<CultureInfo> GetSortCultures()
        {
            return CultureInfo.GetCultures(CultureTypes.AllCultures);
        }

        public IWatchable<bool> WatchableIgnoreArticles
        {
            get
            {
                return iIgnoreArticles.Watchable;
            }
        }

        public bool CurrentIgnoreArticles
        {
            get
            {
                return iIgnoreArticles.CurrentValue;
            }
        }

        public void SetIgnoreArticles(bool aIgnore)
        {
            iIgnoreArticles.Set(aIgnore);
        }

        #endregion
    }
}
