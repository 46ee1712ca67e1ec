/*
 * Serializes browsable objects as DIDL-Lite XML onto an XmlWriter supplied by the caller.
 * WriteDidl opens the DIDL-Lite root and hands each object to WriteItem. WriteItem emits a
 * container element for an IBrowsableContainer and a musicTrack item element for anything else.
 * Track fields are read through UpnpMetadataAudio. Every HTTP link is built from the endpoint
 * given at construction by the URL helpers at the end, and a null link makes the related res or
 * albumArtURI element be skipped. The writer is not flushed or closed here, because the caller
 * owns it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace CyreTro.MediaServer.Server
{
    internal class DidlWriter
    {
        /// <summary>
        /// Namespace URIs for the DIDL-Lite default namespace and for the dc, upnp and dlna
        /// prefixes. XmlWriter declares each prefix on the first element or attribute that uses it.
        /// </summary>
        private const string kNsDefault = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private const string kNsDc = "http://purl.org/dc/elements/1.1/";
        private const string kNsUpnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        private const string kNsDlna = "urn:schemas-dlna-org:metadata-1-0/";

        /// <summary>
        /// Written as dc:title when a track's metadata has no title.
        /// </summary>
        private const string kDefaultTitle = "-";

        /// <summary>
        /// Device UDN written into a upnp:udn element of every container and item. When it is null,
        /// that element is left out.
        /// </summary>
        private readonly string iUdn;
        private readonly string iHttpServerEndpoint;
        private readonly XmlWriter iWriter;

        public DidlWriter(string aUdn, string aHttpServerEndpoint, XmlWriter aWriter)
        {
            iUdn = aUdn;
            iHttpServerEndpoint = aHttpServerEndpoint;
            iWriter = aWriter;
        }

        /// <summary>
        /// Used for container ids and all parentIDs. A null or empty id becomes "0" instead of an
        /// empty attribute, and any other id passes through unchanged.
        /// </summary>
        private static string UpnpId(string aId)
        {
            if (String.IsNullOrEmpty(aId))
            {
                return "0";
            }
            return aId;
        }

        /// <summary>
        /// Both branches share the closing WriteEndElement at the end. Any object that is not an
        /// IBrowsableContainer is cast to IBrowsableDatum, so some other IBrowsableObject throws
        /// InvalidCastException.
        /// </summary>
        private void WriteItem(IBrowsableObject aItem)
        {
            if (aItem is IBrowsableContainer)
            {
                IBrowsableContainer container = (IBrowsableContainer)aItem;

                // Attributes must follow WriteStartElement before any child element, so id,
                // parentID and restricted are written first.
                iWriter.WriteStartElement("container", kNsDefault);
                iWriter.WriteStartAttribute("id");
                iWriter.WriteString(DidlWriter.UpnpId(container.Id));
                iWriter.WriteEndAttribute();
                iWriter.WriteStartAttribute("parentID");
                iWriter.WriteString(DidlWriter.UpnpId(container.ParentId));
                iWriter.WriteEndAttribute();
                iWriter.WriteStartAttribute("restricted");
                iWriter.WriteString("true");
                iWriter.WriteEndAttribute();

                iWriter.WriteStartElement("dc", "title", kNsDc);
                iWriter.WriteString(container.Name);
                iWriter.WriteEndElement();

                if (iUdn != null)
                {
                    iWriter.WriteStartElement("upnp", "udn", kNsUpnp);
                    iWriter.WriteString(iUdn);
                    iWriter.WriteEndElement();
                }

                // A container with an artist is classed as a music album and carries that artist.
                // Without an artist it is a plain container.
                if (container.Artist != null)
                {
                    iWriter.WriteStartElement("upnp", "class", kNsUpnp);
                    iWriter.WriteString("object.container.album.musicAlbum");
                    iWriter.WriteEndElement();
                    iWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    iWriter.WriteString(container.Artist);
                    iWriter.WriteEndElement();
                }
                else 
                {
                    iWriter.WriteStartElement("upnp", "class", kNsUpnp);
                    iWriter.WriteString("object.container");
                    iWriter.WriteEndElement();
                }

                // The description element is written for every container, even when Description
                // holds no text.
                iWriter.WriteStartElement("upnp", "description", kNsUpnp);
                iWriter.WriteString(container.Description);
                iWriter.WriteEndElement();

                string artwork = container.Artwork;
                if (artwork != null)
                {
                    string uri = this.CreateArtworkUriFromPath(artwork);
                    if (uri != null)
                    {
                        iWriter.WriteStartElement("upnp", "albumArtURI", kNsUpnp);
                        iWriter.WriteStartAttribute("dlna", "profileID", kNsDlna);
                        iWriter.WriteString("JPEG_TN");
                        iWriter.WriteEndAttribute();
                        iWriter.WriteString(uri);
                        iWriter.WriteEndElement();
                    }
                }
            }
            else
            {
                IBrowsableDatum datum = (IBrowsableDatum)aItem;

                iWriter.WriteStartElement("item", kNsDefault);
                iWriter.WriteStartAttribute("id");
                iWriter.WriteString(datum.Id);
                iWriter.WriteEndAttribute();
                iWriter.WriteStartAttribute("parentID");
                iWriter.WriteString(DidlWriter.UpnpId(datum.ParentId));
                iWriter.WriteEndAttribute();
                iWriter.WriteStartAttribute("restricted");
                iWriter.WriteString("true");
                iWriter.WriteEndAttribute();

                // Wraps the datum's raw metadata list so the track fields below can be read by
                // name.
                UpnpMetadataAudio metadata = new UpnpMetadataAudio(datum.Metadata);

                iWriter.WriteStartElement("dc", "title", kNsDc);
                iWriter.WriteString(metadata.Title ?? kDefaultTitle);
                iWriter.WriteEndElement();
                iWriter.WriteStartElement("upnp", "class", kNsUpnp);
                iWriter.WriteString("object.item.audioItem.musicTrack");
                iWriter.WriteEndElement();

                if (iUdn != null)
                {
                    iWriter.WriteStartElement("upnp", "udn", kNsUpnp);
                    iWriter.WriteString(iUdn);
                    iWriter.WriteEndElement();
                }

                if (metadata.Artist != null)
                {
                    iWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    iWriter.WriteString(metadata.Artist);
                    iWriter.WriteEndElement();
                }
                if (metadata.Composer != null)
                {
                    iWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    iWriter.WriteStartAttribute("role");
                    iWriter.WriteString("composer");
                    iWriter.WriteEndAttribute();
                    iWriter.WriteString(metadata.Composer);
                    iWriter.WriteEndElement();
                }
                if (metadata.AlbumArtist != null)
                {
                    iWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    iWriter.WriteStartAttribute("role");
                    iWriter.WriteString("albumartist");
                    iWriter.WriteEndAttribute();
                    iWriter.WriteString(metadata.AlbumArtist);
                    iWriter.WriteEndElement();
                }
                if (metadata.AlbumTitle != null)
                {
                    iWriter.WriteStartElement("upnp", "album", kNsUpnp);
                    iWriter.WriteString(metadata.AlbumTitle);
                    iWriter.WriteEndElement();
                }
                if (metadata.Year != null)
                {
                    iWriter.WriteStartElement("dc", "date", kNsDc);
                    // dates are written as jan 1 of the album's year
                    iWriter.WriteString(string.Format("{0}-01-01", metadata.Year));
                    iWriter.WriteEndElement();
                }
                // Writes one upnp:genre element per genre, in list order. An empty list writes
                // none.
                foreach (string genre in metadata.GenreList)
                {
                    iWriter.WriteStartElement("upnp", "genre", kNsUpnp);
                    iWriter.WriteString(genre);
                    iWriter.WriteEndElement();
                }
                // Track number 0 is taken as unknown and is omitted.
                if (metadata.Track != 0)
                {
                    iWriter.WriteStartElement("upnp", "originalTrackNumber", kNsUpnp);
                    iWriter.WriteString(metadata.Track.ToString());
                    iWriter.WriteEndElement();
                }

                string uri;

                if (metadata.HasUri)
                {
                    uri = metadata.Uri;
                    if (metadata.Hash != null)
                    {
                        uri = this.CreateAudioUriFromHash(metadata.Hash);
                    }
                    else if (uri.StartsWith("/"))
                    {
                        uri = this.CreateAudioUriFromInternalUri(uri);
                    }
                    if (uri != null)
                    {
                        // channels, bitrate, duration and protocolInfo are attributes, so they
                        // must all be written before the URL text content.
                        iWriter.WriteStartElement("res", kNsDefault);
                        if (metadata.Channels != 0)
                        {
                            iWriter.WriteStartAttribute("channels");
                            iWriter.WriteString(metadata.Channels.ToString());
                            iWriter.WriteEndAttribute();
                        }
                        if (metadata.BitRate != 0)
                        {
                            // Integer division by 8, as bits to bytes. For example, 320000 gives
                            // 40000 and 1000 gives 125.
                            uint bitRateBytes = metadata.BitRate / 8u;
                            iWriter.WriteStartAttribute("bitrate");
                            iWriter.WriteString(bitRateBytes.ToString());
                            iWriter.WriteEndAttribute();
                        }
                        if (metadata.Duration != 0)
                        {
                            // Duration is whole seconds shown as HH:MM:SS with two-digit fields.
                            // For example, 3725 gives "01:02:05". InvariantCulture keeps the
                            // digits independent of the server locale.
                            TimeSpan span = new TimeSpan(0, 0, (int)metadata.Duration);
                            string durationString = String.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}", span.Hours, span.Minutes, span.Seconds);
                            iWriter.WriteStartAttribute("duration");
                            iWriter.WriteString(durationString);
                            iWriter.WriteEndAttribute();
                        }

                        // "*" is the wildcard content type used when no codec is known.
                        string contentType = "*";
                        if (metadata.Codec != null)
                        {
                            // Known codec names map to fixed MIME types. Any other name becomes
                            // "audio/x-" plus the codec, so "flac" gives "audio/x-flac".
                            switch (metadata.Codec)
                            {
                                case "mp3":
                                    contentType = "audio/x-mpeg";
                                    break;
                                case "wma":
                                    contentType = "audio/x-ms-wma";
                                    break;
                                case "vorbis":
                                    contentType = "audio/x-ogg";
                                    break;
                                case "aac":
                                case "alac":
                                    contentType = "audio/x-m4a";
                                    break;
                                default:
                                    contentType = "audio/x-" + metadata.Codec;
                                    break;
                            }
                        }

                        iWriter.WriteStartAttribute("protocolInfo");
                        // The four colon-separated fields are protocol, network, content format
                        // and extra info. For example, codec "mp3" gives
                        // "http-get:*:audio/x-mpeg:*".
                        iWriter.WriteString("http-get:*:" + contentType + ":*");
                        iWriter.WriteEndAttribute();

						iWriter.WriteString(uri);
                        iWriter.WriteEndElement();
                    }
                }
                if (metadata.HasArtwork)
                {
                    string albumArtUri = null;
                    if (metadata.Artwork != null)
                    {
                        albumArtUri = this.CreateArtworkUriFromPath(metadata.Artwork);
                    }
                    else if (metadata.Album != null)
                    {
                        albumArtUri = this.CreateArtworkUriFromAlbum(metadata.Album);
                    }
                    if (albumArtUri != null)
                    {
                        iWriter.WriteStartElement("upnp", "albumArtURI", kNsUpnp);
                        iWriter.WriteStartAttribute("dlna", "profileID", kNsDlna);
                        iWriter.WriteString("JPEG_TN");
                        iWriter.WriteEndAttribute();
                        iWriter.WriteString(albumArtUri);
                        iWriter.WriteEndElement();
                    }
                }
            }

            // Closes the container or item element opened by whichever branch ran.
            iWriter.WriteEndElement();
        }

        /// <summary>
        /// Wraps every object of aItems, in enumeration order, in one DIDL-Lite root. An empty
        /// sequence gives an empty root element.
        /// </summary>
        public void WriteDidl(IEnumerable<IBrowsableObject> aItems)
        {
            iWriter.WriteStartElement("DIDL-Lite", kNsDefault);

            foreach (IBrowsableObject item in aItems)
            {
                WriteItem(item);
            }

            iWriter.WriteEndElement();
        }

        private string CreateAudioUriFromHash(String aHash)
        {
            if (iHttpServerEndpoint != null)
            {
                return "http://" + iHttpServerEndpoint + "/audio/" + aHash;
            }
            return null;
        }

        /// <summary>
        /// The caller has already checked that aUri starts with "/", so it joins directly after the
        /// host and port.
        /// </summary>
        private string CreateAudioUriFromInternalUri(String aUri)
        {
            if (iHttpServerEndpoint != null)
            {
                return "http://" + iHttpServerEndpoint + aUri;
            }
            return null;
        }

        private string CreateArtworkUriFromAlbum(String aAlbum)
        {
            if (iHttpServerEndpoint != null)
            {
                return "http://" + iHttpServerEndpoint + "/artwork/" + aAlbum;
            }
            return null;
        }

        /// <summary>
        /// Nothing is inserted between the host and aPath, so the path needs its own leading "/".
        /// </summary>
        private string CreateArtworkUriFromPath(String aPath)
        {
            if (iHttpServerEndpoint != null)
            {
                return "http://" + iHttpServerEndpoint + aPath + "?size=0";
            }
            return null;
        }
    }
}
