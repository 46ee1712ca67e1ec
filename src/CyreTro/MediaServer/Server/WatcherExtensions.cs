/*
 * Extension methods that build a Watcher over an IWatchable with the given callbacks and start it
 * watching before returning it, so one call yields an active watcher.
 */
using System;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public static class WatcherExtensions
    {
        public static Watcher<T> CreateWatcher<T>(this IWatchable<T> aWatchable, Action<T> aOnOpen, Action<T, T> aOnChange)
        {
            Watcher<T> watcher = new Watcher<T>(aOnOpen, aOnChange);
            watcher.Watch(aWatchable);
            return watcher;
        }

        public static Watcher<T> CreateWatcher<T>(this IWatchable<T> aWatchable, Action<T> aOnOpen, Action<T, T> aOnChange, Action<T> aOnClose)
        {
            Watcher<T> watcher = new Watcher<T>(aOnOpen, aOnChange, aOnClose);
            watcher.Watch(aWatchable);
            return watcher;
        }

        public static Watcher<T> CreateWatcher<T>(this IWatchable<T> aWatchable, Action<T> aOnNewValue)
        {
            // The single-callback form routes both the opening value and every change to
            // aOnNewValue and drops the old value.
            Watcher<T> watcher = new Watcher<T>(aOnNewValue, (newValue, oldValue) => { aOnNewValue(newValue); });
            watcher.Watch(aWatchable);
            return watcher;
        }

    }

}
