/*
 * Writes a playlist root in its own namespace with version "3" and one Track element per object.
 * Each Track holds a DIDL-Lite block containing just that object.
 */
using System.Collections.Generic;
using System.Xml;

namespace CyreTro.MediaServer.Server.Jukebox
{
    public class PeldevioPlaylistWriter : IPeldevioPlaylistWriter
    {
        private const string XmlNamespace = @"urn:peldevio-co-uk/playlist";

        private readonly string iUdn;

        /// <summary>
        /// Volatile because the watcher callback in JukeboxManager replaces the endpoint while
        /// request tasks read it.
        /// </summary>
        private volatile string iHttpServerEndpoint;

        public PeldevioPlaylistWriter(string aUdn, string aHttpServerEndpoint)
        {
            iUdn = aUdn;
            HttpServerEndpoint = aHttpServerEndpoint;
        }

        public string HttpServerEndpoint
        {
            get
            {
                return iHttpServerEndpoint;
            }
            set
            {
                iHttpServerEndpoint = value;
            }
        }

        public void WritePlaylist(XmlWriter aXmlWriter, IEnumerable<IBrowsableObject> aContents)
        {
            // The endpoint is read once, so all tracks of one playlist share the same value even
            // if it changes during the write.
            DidlWriter didlWriter = new DidlWriter(iUdn, HttpServerEndpoint, aXmlWriter);

            aXmlWriter.WriteStartElement("peldevio", "Playlist", XmlNamespace);
            aXmlWriter.WriteAttributeString("version", "3");
            foreach (IBrowsableObject content in aContents)
            {
                aXmlWriter.WriteStartElement("Track", XmlNamespace);
                didlWriter.WriteDidl(new[] { content });
                aXmlWriter.WriteEndElement();
            }
            aXmlWriter.WriteEndElement();
        }
    }
}
