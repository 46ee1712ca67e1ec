/*
 * Turns the XML a media app's stylesheet produces into a container of links and items, and saves
 * or restores such a container as line-based text. MediaAppContainer reads the optional name,
 * artist, description and artwork attributes of the root container element, then each of its
 * children. Container elements become MediaAppLink children, and item elements become
 * MediaAppDatum children with their tagged metadata; text is HTML-decoded when the link type is
 * "html". Serialise writes one value per line, and the string constructor reads the same layout
 * back. MediaAppContainerNull stands in when a transform fails: it has an error name and no
 * children, and it serialises to a layout the string constructor accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using HtmlAgilityPack;

namespace CyreTro.MediaServer.Server
{
    class MediaAppContainerNull : IMediaAppContainer
    {
        private readonly string iId;
        private readonly string iName;

        public MediaAppContainerNull(IMediaAppLink aLink)
        {
            iId = aLink.Id;
            // Example: link id "top" gives the name "Error (top)".
            iName = String.Format("Error ({0})", iId);
        }

        public string Id
        {
            get { return iId; }
        }

        public string Name
        {
            get { return iName; }
        }

        public string Artist
        {
            get { return null; }
        }

        public string Description
        {
            get { return null; }
        }

        public string Artwork
        {
            get { return null; }
        }

        public IEnumerable<IMediaAppObject> Children
        {
            get { return Enumerable.Empty<IMediaAppObject>(); }
        }

        /// <summary>
        /// Uses the same layout as MediaAppContainer.Serialise, with three empty lines for artist,
        /// description and artwork and no child records. Read back, it yields null for those three
        /// and an empty child list, because the next ReadLine returns null and ends the loop.
        /// </summary>
        public string Serialise()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.AppendLine(iId);
            buffer.AppendLine(iName);
            buffer.AppendLine();
            buffer.AppendLine();
            buffer.AppendLine();
            return buffer.ToString();
        }
    }

    class MediaAppContainer : IMediaAppContainer
    {
        private readonly string iId;
        private readonly string iName;
        private readonly string iArtist;
        private readonly string iDescription;
        private readonly string iArtwork;
        private readonly List<IMediaAppObject> iChildren;

        public MediaAppContainer(IMediaAppLink aLink, XmlDocument aXml)
        {
            iId = aLink.Id;
            iChildren = new List<IMediaAppObject>();

            XPathNavigator navigator = aXml.CreateNavigator();
            // Each attribute is optional, and a missing one stays null.
            iName = GetNode(navigator, aLink.Type, "/container/@name");
            iArtist = GetNode(navigator, aLink.Type, "/container/@artist");
            iDescription = GetNode(navigator, aLink.Type, "/container/@description");
            iArtwork = GetNode(navigator, aLink.Type, "/container/@artwork");

            // Only direct children of the root are read, in document order; elements other than
            // container and item are ignored.
            foreach (XPathNavigator node in navigator.Select("/container/*"))
            {
                if (node.Name == "container")
                {
                    // The link id is the element's trimmed text; its type attribute, if any, is
                    // kept untrimmed.
                    string nodeId = node.Value.Trim();

                    string nodeType = null;
                    XPathNavigator typeNode = node.SelectSingleNode("@type");
                    if (typeNode != null)
                    {
                        nodeType = typeNode.Value;
                    }
                    iChildren.Add(new MediaAppLink(nodeId, nodeType));
                }
                else if (node.Name == "item")
                {
                    // The item id is derived from the item's inner XML by the Hash extension, not
                    // read from an attribute.
                    MediaAppDatum datum = new MediaAppDatum(node.InnerXml.Hash());
                    // Only metadatum elements directly under the item count, and one without a tag
                    // attribute is skipped.
                    foreach (XPathNavigator metadatum in node.Select("metadatum"))
                    {
                        XPathNavigator tag = metadatum.SelectSingleNode("@tag");
                        if (tag != null)
                        {
                            string t = tag.Value;
                            string v = metadatum.Value.Trim();
                            // Trimming removes only leading and trailing whitespace. A value that
                            // still has a control character inside, such as an embedded newline,
                            // is dropped entirely, which also keeps every value on one line for
                            // Serialise.
                            if (!ContainsControlCharacters(v))
                            {
                                // Entity decoding applies only to html links, and only to the tags
                                // IsTextTag accepts; other values keep their entities.
                                if (aLink.Type == "html" && t.IsTextTag())
                                {
                                    v = HtmlEntity.DeEntitize(v);
                                }
                                datum.Add(new MediaAppMetadatum(t, v));
                            }
                        }
                    }
                    iChildren.Add(datum);
                }
            }
        }

        /// <summary>
        /// True at the first character Char.IsControl accepts, such as tab, newline or carriage
        /// return; an empty string gives false.
        /// </summary>
        private Boolean ContainsControlCharacters(String aValue)
        {
            foreach (Char c in aValue.ToCharArray())
            {
                if (Char.IsControl(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the path matches nothing. For html links the value is entity-decoded,
        /// so "&amp;amp;" becomes "&amp;".
        /// </summary>
        private string GetNode(XPathNavigator aNavigator, string aType, string aPath)
        {
            XPathNavigator node = aNavigator.SelectSingleNode(aPath);
            if (node != null)
            {
                string value = node.Value;
                if (aType == "html")
                {
                    value = HtmlEntity.DeEntitize(value);
                }
                return value;
            }
            return null;
        }

        public static MediaAppContainer Deserialise(string aValue)
        {
            return new MediaAppContainer(aValue);
        }

        /// <summary>
        /// Reverses Serialise's mapping of null to an empty line. It throws on null, so a line must
        /// be present.
        /// </summary>
        string NullifyIfBlank(string aValue)
        {
            if (aValue.Length == 0)
            {
                return null;
            }
            return aValue;
        }

        /// <summary>
        /// Layout: id, name, artist, description and artwork, then child records. "datum" is
        /// followed by the id, the metadata count and that many tag and value line pairs; "link" is
        /// followed by the id and the type. Any other line, or the end of the text, stops reading.
        /// </summary>
        internal MediaAppContainer(string aValue)
        {
            StringReader buffer = new StringReader(aValue);
            iId = buffer.ReadLine();
            iName = buffer.ReadLine();
            iArtist = NullifyIfBlank(buffer.ReadLine());
            iDescription = NullifyIfBlank(buffer.ReadLine());
            iArtwork = NullifyIfBlank(buffer.ReadLine());
            iChildren = new List<IMediaAppObject>();
            while (true)
            {
                string type = buffer.ReadLine();
                if (type == "datum")
                {
                    string id = buffer.ReadLine();
                    // The count must parse as a uint; it says how many tag and value line pairs
                    // follow.
                    uint count = uint.Parse(buffer.ReadLine());
                    MediaAppDatum datum = new MediaAppDatum(id);
                    for (uint i = 0; i < count; i++)
                    {
                        string tag = buffer.ReadLine();
                        string value = buffer.ReadLine();
                        datum.Add(new MediaAppMetadatum(tag, value));
                    }
                    iChildren.Add(datum);
                }
                else if (type == "link")
                {
                    string id = buffer.ReadLine();
                    string linkType = buffer.ReadLine();
                    iChildren.Add(new MediaAppLink(id, linkType));
                }
                else
                {
                    break;
                }
            }
        }

        public string Id
        {
            get { return iId; }
        }

        public string Name
        {
            get { return iName; }
        }

        public string Artist
        {
            get { return iArtist; }
        }

        public string Description
        {
            get { return iDescription; }
        }

        public string Artwork
        {
            get { return iArtwork; }
        }

        public IEnumerable<IMediaAppObject> Children
        {
            get { return iChildren; }
        }

        /// <summary>
        /// Example for one item with one metadatum, followed by one link: id, name, three detail
        /// lines, "datum", item id, "1", tag, value, "link", link id, link type. A null artist,
        /// description, artwork or link type becomes an empty line.
        /// </summary>
        public string Serialise()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.AppendLine(iId);
            buffer.AppendLine(iName);
            buffer.AppendLine(iArtist);
            buffer.AppendLine(iDescription);
            buffer.AppendLine(iArtwork);
            foreach (IMediaAppObject child in iChildren)
            {
                IMediaAppDatum datum = child as IMediaAppDatum;
                if (datum != null)
                {
                    buffer.AppendLine("datum");
                    buffer.AppendLine(datum.Id);
                    // The count is written before the pairs so the reader knows how many lines to
                    // consume.
                    buffer.AppendLine(datum.Metadata.Count<IMediaAppMetadatum>().ToString());
                    foreach (IMediaAppMetadatum metadata in datum.Metadata)
                    {
                        buffer.AppendLine(metadata.Tag);
                        buffer.AppendLine(metadata.Value);
                    }
                    continue;
                }
                IMediaAppLink link = child as IMediaAppLink;
                if (link != null)
                {
                    buffer.AppendLine("link");
                    buffer.AppendLine(link.Id);
                    buffer.AppendLine(link.Type);
                    continue;
                }
            }
            return buffer.ToString();
        }
    }
}
