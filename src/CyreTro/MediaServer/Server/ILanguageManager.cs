/*
 * Holds the sort culture and the ignore-articles flag, exposing each both as a watchable and as a
 * current value, with setters for both and the list of cultures available for sorting.
 */
using System.Globalization;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface ILanguageManager
    {
        IWatchable<CultureInfo> WatchableSortCulture { get; }
        CultureInfo CurrentSortCulture { get; }
        IWatchable<bool> WatchableIgnoreArticles { get; }
        bool CurrentIgnoreArticles { get; }
        void SetSortCulture(CultureInfo aCultureInfo);
        IEnumerable<CultureInfo> GetSortCultures();
        void SetIgnoreArticles(bool aIgnore);
    }
}
