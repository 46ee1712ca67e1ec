using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The iTunes library source: on/off, its status and the location of the library XML.
    /// </summary>
    public interface IItunesManager
    {
        IWatchable<bool> ItunesEnabled { get; }
        IWatchable<IItunesStatus> ItunesStatus { get; }
        string ItunesDefaultLocation { get; }
        void SetItunesEnabled(bool aValue);
        void SetItunesLocation(string aValue);
        void RefreshItunes();
    }

    /// <summary>
    /// Immutable snapshot of the iTunes library status. LastScan tells when the last scan ended and
    /// what it found, or its error.
    /// </summary>
    public interface IItunesStatus
    {
        bool IsRefreshing { get; }
        string LastScan { get; }
        string Location { get; }
    }
}
