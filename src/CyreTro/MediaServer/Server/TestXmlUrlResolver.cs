/*
 * XML resolver that logs the URI with a test tag, reads the whole response as text and returns it
 * as a read-only UTF-8 memory stream.
 */
using System.Text;
using System;
using System.Xml;
using System.IO;

namespace CyreTro.MediaServer.Server
{
    public class TestXmlUrlResolver : XmlUrlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            Log.Write("ma", "Downloading {0} [test]", absoluteUri.AbsoluteUri);
            object data = base.GetEntity(absoluteUri, role, ofObjectToReturn);
            // Disposing the reader closes the underlying response stream.
            using (StreamReader reader = new StreamReader(data as Stream))
            {
                // The reader decodes as UTF-8 unless a byte-order mark says otherwise. The text is
                // then re-encoded as UTF-8 before it is returned.
                string text = reader.ReadToEnd();
                return new MemoryStream(Encoding.UTF8.GetBytes(text), false);
            }
        }
    }
}
