/*
 * Extension functions that media app stylesheets call under NamespaceUri during
 * MediaApp.Transform. now, ispast and isfuture all use one instant captured at construction, so a
 * single transform sees a consistent time.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace CyreTro.MediaServer.Server
{
    public class MediaAppXsltExtensionObject
    {
        private DateTime iNow;

        public MediaAppXsltExtensionObject()
        {
            iNow = DateTime.UtcNow;
        }

        public string NamespaceUri
        {
            get { return "urn:schemas-cyretro-org:xslt"; }
        }

        public string now()
        {
            return XmlConvert.ToString(iNow, XmlDateTimeSerializationMode.RoundtripKind);
        }

        /// <summary>
        /// Parses with DateTime.Parse and converts to UTC before comparing. Input that cannot be
        /// parsed returns false, so ispast and isfuture are both false for bad input and for the
        /// captured instant itself.
        /// </summary>
        public bool ispast(string aDateTime)
        {
            try
            {
                DateTime date = DateTime.Parse(aDateTime).ToUniversalTime();
                return date < iNow;
            }
            catch
            {
                // ignore exceptions related to converting input and just return false.
            }
            return false;
        }

        public bool isfuture(string aDateTime)
        {
            try
            {
                DateTime date = DateTime.Parse(aDateTime).ToUniversalTime();
                return date > iNow;
            }
            catch
            {
                // ignore exceptions related to converting input and just return false.
            }
            return false;
        }
    }
}
