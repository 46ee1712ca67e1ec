/*
 * Browses content by id: Metadata returns one entry and Children returns a page of aCount children
 * from aIndex, reporting the total, the number returned and an update id.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public interface IUpnpBrowsable
    {
        uint UpdateId { get; }

        string Metadata(string aId, out uint aUpdateId);
        string Children(string aId, uint aIndex, uint aCount, out uint aTotal, out uint aReturned, out uint aUpdateId);

        event EventHandler<EventArgs> ContentsChanged;
    }
}
