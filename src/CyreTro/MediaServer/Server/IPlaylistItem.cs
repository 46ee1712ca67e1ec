/*
 * One playlist entry, giving its URI, artist, title and duration.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public interface IPlaylistItem
    {
        Uri Uri { get; }
        string Artist { get; }
        string Title { get; }
        uint Duration { get; }
    }
}
