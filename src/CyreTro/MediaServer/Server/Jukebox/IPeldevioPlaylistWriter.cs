/*
 * Writes a sequence of browsable objects as a playlist through a caller-supplied XmlWriter.
 */
using System.Collections.Generic;
using System.Xml;

namespace CyreTro.MediaServer.Server.Jukebox
{
    public interface IPeldevioPlaylistWriter
    {
        void WritePlaylist(XmlWriter aXmlWriter, IEnumerable<IBrowsableObject> aContents);
    }
}
