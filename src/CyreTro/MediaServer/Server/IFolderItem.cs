/*
 * Describes one media entry in a folder by its name and its sequence of IDatum values.
 */
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderItem
    {
        string Name { get; }
        IEnumerable<IDatum> Data { get; }
    }
}
