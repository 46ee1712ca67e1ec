using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using CyreTro.Http;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The server's icon, read once from aIconPath. Served as "icon" under its locator's prefix:
    /// /icon/icon on the HTTP server.
    /// </summary>
    public class IconHandler : IHttpResourceLocator, IIconInfo
    {
        private const string kName = "icon";

        private readonly byte[] iData;
        private readonly IImageData iImageData;

        public IconHandler(IImageAnalyser aImageAnalyser, string aIconPath)
        {
            iData = File.ReadAllBytes(aIconPath);
            iImageData = aImageAnalyser.GetImageData(iData);
        }

        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            if (aPath.FirstOrDefault() == kName)
            {
                return new HttpResourceBuffer(iImageData.MimeType, iData);
            }
            return null;
        }

        public string Mimetype
        {
            get { return iImageData.MimeType; }
        }

        public uint Width
        {
            get { return iImageData.Width; }
        }

        public uint Height
        {
            get { return iImageData.Height; }
        }

        public uint Depth
        {
            get { return iImageData.BitDepth; }
        }

        public string Uri
        {
            get { return "/icon/" + kName; }
        }
    }

    public static class IconInfoExtensions
    {
        /// <summary>
        /// The device description's iconList. The url lies under the device's own resource path,
        /// which hands the icon handler the last segment of Uri.
        /// </summary>
        public static string Xml(this IIconInfo aIconInfo, string aUdn)
        {
            var icon = new XElement("icon",
                new XElement("mimetype", aIconInfo.Mimetype),
                new XElement("width", aIconInfo.Width),
                new XElement("height", aIconInfo.Height),
                new XElement("depth", aIconInfo.Depth),
                new XElement("url", "/" + aUdn + "/resource/" + aIconInfo.Uri.Split('/').Last()));

            return new XElement("iconList", icon).ToString(SaveOptions.DisableFormatting);
        }
    }
}
