/*
 * XML resolver that downloads a resource and parses it with HtmlAgilityPack, which repairs loosely
 * formed HTML. It returns the document's markup as a UTF-8 memory stream, so XML readers can load
 * pages that are not well-formed XML.
 */
using System.Text;
using System;
using System.Xml;

namespace CyreTro.MediaServer.Server
{
    public class HapXmlUrlResolver : XmlUrlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            Log.Write("ma", "Downloading {0} [hap]", absoluteUri.AbsoluteUri);
            object data = base.GetEntity(absoluteUri, role, ofObjectToReturn);

            HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
            // UTF-8 is used only when the stream's encoding cannot be detected from the data.
            document.OptionDefaultStreamEncoding = Encoding.UTF8;
            document.OptionOutputAsXml = true;
            document.OptionFixNestedTags = true;
            // Disposing the downloaded stream after loading closes the response once the whole
            // page has been parsed.
            using (System.IO.Stream stream = data as System.IO.Stream)
            {
                document.Load(stream);
            }
            // The markup is re-encoded as UTF-8 and wrapped in a stream that cannot be written to.
            return new System.IO.MemoryStream(Encoding.UTF8.GetBytes(document.DocumentNode.InnerHtml), false);
        }
    }
}
