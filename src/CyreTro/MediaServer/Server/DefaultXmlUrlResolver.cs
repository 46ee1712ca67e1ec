/*
 * XML resolver that logs each absolute URI under "ma", then fetches it unchanged through the
 * standard XmlUrlResolver.
 */
using System;
using System.Xml;

namespace CyreTro.MediaServer.Server
{
    public class DefaultXmlUrlResolver : XmlUrlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            Log.Write("ma", "Downloading {0}", absoluteUri.AbsoluteUri);
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }
}
