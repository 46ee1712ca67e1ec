/*
 * Loads a media app whose whole definition is an XSLT stylesheet stored as a git blob, then runs
 * it both to describe the app and to produce its containers. The constructor parses and compiles
 * the blob. It then transforms an empty plugin document through the stylesheet to read the name,
 * period, description, link, artwork, enabled flag and root container link. Transform later feeds
 * a container document holding a link id through the same compiled stylesheet, with an XML
 * resolver picked by the link's type and an extension object for date checks. It wraps the output
 * in a MediaAppContainer. The compiled stylesheet is the state the two steps share.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Schema;

using CyreTro.Git;

namespace CyreTro.MediaServer.Server
{
    public class MediaApp : IMediaApp
    {
        private readonly string iId;
        private readonly string iHash;
        private readonly XslCompiledTransform iXsl;
        private string iName;
        private bool iEnabled;
        private uint iPeriod;
        private string iDescription;
        private string iLink;
        private string iArtwork;
        private IMediaAppLink iRoot;

        public MediaApp(ITreeEntry aTreeEntry)
        {
            // Example: an entry named "radio.xsl" gives the id "radio".
            iId = Path.GetFileNameWithoutExtension(aTreeEntry.Name);
            // The entry must be a blob; any other item leaves blob null, and the next line throws.
            IBlob blob = aTreeEntry.Item as IBlob;
            iHash = blob.Id;

            XmlDocument doc;
            using (StreamReader reader = new StreamReader(new MemoryStream(blob.Contents)))
            {
                doc = new XmlDocument();
                // With no resolver during parsing, no external DTD or entity is fetched while the
                // stylesheet text loads.
                doc.XmlResolver = null;
                string xml = reader.ReadToEnd();
                doc.LoadXml(xml);
            }

            // Load the stylesheet with scripting enabled & allowing documents to be loaded using the document() function.
            iXsl = new XslCompiledTransform();
            iXsl.Load(doc, new XsltSettings(true, true), null);

            // The stylesheet must answer an empty plugin element with a plugin element. Each child
            // read below through .Value is required, and a missing one throws a
            // NullReferenceException, so such a stylesheet cannot be loaded.
            XmlDocument pluginDetails = GetPluginDetails();
            XPathNavigator navigator = pluginDetails.CreateNavigator();
            iName = navigator.SelectSingleNode("/plugin/name").Value.Trim();
            // Period must parse as a non-negative integer; zero makes the app non-refreshable.
            iPeriod = uint.Parse(navigator.SelectSingleNode("/plugin/period").Value.Trim());
            iDescription = navigator.SelectSingleNode("/plugin/description").Value.Trim();
            iLink = navigator.SelectSingleNode("/plugin/link").Value.Trim();
            iArtwork = navigator.SelectSingleNode("/plugin/artwork").Value.Trim();
            // Enabled is the one optional field. Absent means false; if present it must parse as
            // "true" or "false", in any letter case.
            XPathNavigator enabledNav = navigator.SelectSingleNode("/plugin/enabled");
            iEnabled = false;
            if (enabledNav != null)
            {
                iEnabled = bool.Parse(enabledNav.Value.Trim());
            }
            // The root link is the container element's text plus its optional type attribute,
            // which later chooses the resolver in Transform.
            string containerValue = navigator.SelectSingleNode("/plugin/container").Value.Trim();
            XPathNavigator containerTypeNav = navigator.SelectSingleNode("/plugin/container/@type");
            string containerType = null;
            if (containerTypeNav != null)
            {
                containerType = containerTypeNav.Value.Trim();
            }
            iRoot = new MediaAppLink(containerValue, containerType);
        }

        /// <summary>
        /// Builds the document &lt;plugin/&gt; in a string and runs it through the stylesheet.
        /// Unlike Transform, no argument list or extension object is registered here.
        /// </summary>
        XmlDocument GetPluginDetails()
        {
            StringBuilder pluginXml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(pluginXml))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("plugin");
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(pluginXml.ToString());

            XmlDocument result = new XmlDocument();
            using (XmlNodeReader xmlNodes = new XmlNodeReader(xmlDoc))
            {
                // AppendChild on a navigator over the empty result document writes the transform
                // output straight into it.
                using (XmlWriter output = result.CreateNavigator().AppendChild())
                {
                    iXsl.Transform(xmlNodes, null, output);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a link type to a resolver: "html" and "test" get their own resolvers, and any other
        /// value, null included, gets DefaultXmlUrlResolver.
        /// </summary>
        private XmlResolver GetXmlResolver(string aType)
        {
            switch (aType)
            {
                case "html":
                    return new HapXmlUrlResolver();
                case "test":
                    return new TestXmlUrlResolver();
                default:
                    // Use default resolver.
                    break;
            }
            return new DefaultXmlUrlResolver();
        }

        public string Id
        {
            get { return iId; }
        }

        public string Name
        {
            get { return iName; }
        }

        public bool Enabled
        {
            get { return iEnabled; }
        }

        public uint Period
        {
            get { return iPeriod; }
        }

        public string Description
        {
            get { return iDescription; }
        }

        public string Link
        {
            get { return iLink; }
        }

        public string Artwork
        {
            get { return iArtwork; }
        }

        public string Hash
        {
            get { return iHash; }
        }

        /// <summary>
        /// A zero period means the app is never refreshed.
        /// </summary>
        public bool IsRefreshable
        {
            get { return iPeriod != 0; }
        }

        /// <summary>
        /// Period is read as minutes and capped at 720, which is 12 hours. For example, 30 gives 30
        /// minutes and 1000 gives 720.
        /// </summary>
        public TimeSpan RefreshTimeSpan
        {
            get
            {
                const uint kMaxCheckPeriodMinutes = 60 * 12;
                int minutes = (int)iPeriod;
                if (minutes > kMaxCheckPeriodMinutes)
                {
                    minutes = (int)kMaxCheckPeriodMinutes;
                }
                return new TimeSpan(0, minutes, 0);
            }
        }

        public IMediaAppLink Root
        {
            get { return iRoot; }
        }

        /// <summary>
        /// The input document is &lt;container&gt;id&lt;/container&gt; built with XmlWriter, so the
        /// id is written as escaped text, not as markup.
        /// </summary>
        public IMediaAppContainer Transform(IMediaAppLink aLink)
        {
            // construct the containerId xml file.
            StringBuilder containerXml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(containerXml))
            {
                writer.WriteStartDocument();
                writer.WriteElementString("container", aLink.Id);
                writer.WriteEndDocument();
            }
            XmlDocument containerXmlDoc = new XmlDocument();
            containerXmlDoc.LoadXml(containerXml.ToString());

            // Transform the xml.
            XmlDocument result = new XmlDocument();
            XmlResolver xmlResolver = GetXmlResolver(aLink.Type);
            XsltArgumentList argumentList = new XsltArgumentList();
            // A new extension object for each call fixes its now() to the moment this transform
            // starts.
            MediaAppXsltExtensionObject extensionObject = new MediaAppXsltExtensionObject();
            argumentList.AddExtensionObject(extensionObject.NamespaceUri, extensionObject);
            // Any exception during the transform, including one from the resolver or the extension
            // object, is logged and turned into a MediaAppContainerNull for the link instead of
            // reaching the caller.
            try
            {
                using (XmlNodeReader xmlNodes = new XmlNodeReader(containerXmlDoc))
                {
                    using (XmlWriter output = result.CreateNavigator().AppendChild())
                    {
                        iXsl.Transform(xmlNodes, argumentList, output, xmlResolver);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("ma", "Xslt error from {0} (type = {1}): {2}", aLink.Id, aLink.Type, e);
                return new MediaAppContainerNull(aLink);
            }
            return new MediaAppContainer(aLink, result);
        }
    }
}
