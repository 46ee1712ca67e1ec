/*
 * A snapshot of a media app's state for display. The queued, refreshing and enabled flags are
 * fixed when the snapshot is built, while the name, period, description, link, artwork and
 * refreshability are read from the app on every access. IsEnabled comes from the constructor
 * argument, not from the app's own Enabled, so the two can differ.
 */
namespace CyreTro.MediaServer.Server
{
    public class MediaAppStatus : IMediaAppStatus
    {
        private readonly IMediaApp iMediaApp;
        private readonly bool iIsQueued;
        private readonly bool iIsRefreshing;
        private readonly bool iIsEnabled;

        public MediaAppStatus(IMediaApp aMediaApp, bool aIsQueued, bool aIsRefreshing, bool aIsEnabled)
        {
            iMediaApp = aMediaApp;
            iIsQueued = aIsQueued;
            iIsRefreshing = aIsRefreshing;
            iIsEnabled = aIsEnabled;
        }

        public string Name
        {
            get { return iMediaApp.Name; }
        }

        public uint Period
        {
            get { return iMediaApp.Period; }
        }

        public string Description
        {
            get { return iMediaApp.Description; }
        }

        public string Link
        {
            get { return iMediaApp.Link; }
        }

        public string Artwork
        {
            get { return iMediaApp.Artwork; }
        }

        public bool IsRefreshable
        {
            get { return iMediaApp.IsRefreshable; }
        }

        public bool IsQueued
        {
            get { return iIsQueued; }
        }

        public bool IsRefreshing
        {
            get { return iIsRefreshing; }
        }

        public bool IsEnabled
        {
            get { return iIsEnabled; }
        }
    }
}
