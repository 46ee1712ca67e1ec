using System.Web;

using CyreTro.Http;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Serves an image as it is, or scaled so that its longer side is at most the query's
    /// "size=n"; size 0 or no size gives the original.
    /// </summary>
    public class ImageResourceLocator : IImageResourceLocator
    {
        private readonly IImageAnalyser iImageAnalyser;

        public ImageResourceLocator(IImageAnalyser aImageAnalyser)
        {
            iImageAnalyser = aImageAnalyser;
        }

        public IHttpResource Find(string aFilename, string aQuery)
        {
            uint size = Size(aQuery);
            if (size == 0)
            {
                return new HttpResourceFile(iImageAnalyser.GetImageData(aFilename).MimeType, aFilename);
            }

            IImageFile image = iImageAnalyser.ResizeImageFile(aFilename, size);
            return new HttpResourceBuffer(image.MimeType, image.Data);
        }

        public IHttpResource Find(byte[] aFileData, string aQuery)
        {
            uint size = Size(aQuery);
            if (size == 0)
            {
                return new HttpResourceBuffer(iImageAnalyser.GetImageData(aFileData).MimeType, aFileData);
            }

            IImageFile image = iImageAnalyser.ResizeImageFile(aFileData, size);
            return new HttpResourceBuffer(image.MimeType, image.Data);
        }

        private static uint Size(string aQuery)
        {
            uint size = 0;
            if (aQuery != null)
            {
                uint.TryParse(HttpUtility.ParseQueryString(aQuery)["size"], out size);
            }
            return size;
        }
    }
}
