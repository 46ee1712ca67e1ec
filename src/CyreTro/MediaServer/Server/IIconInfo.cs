/*
 * Describes an icon by its mime type, width, height, depth and URI string.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public interface IIconInfo
    {
        string Mimetype { get; }
        uint Width { get; }
        uint Height { get; }
        uint Depth { get; }
        string Uri { get; }
    }
}
