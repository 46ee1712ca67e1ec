using System.Web;

using CyreTro.Http;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Serves an image as it is, or scaled so that its longer side is at most the query's
    /// "size=n"; size 0 or no size gives the original. A missing or empty file (a failed
    /// download) gives null.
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
            if (!System.IO.File.Exists(aFilename) || new System.IO.FileInfo(aFilename).Length == 0)
            {
                return null;
            }

            byte[] picture = EmbeddedPicture(aFilename);
            if (picture != null)
            {
                return Find(picture, aQuery);
            }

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

        /// <summary>
        /// The first picture embedded in an audio file's tags, or null.
        /// </summary>
        private static byte[] EmbeddedPicture(string aFilename)
        {
            try
            {
                using (TagLib.File file = TagLib.File.Create(aFilename))
                {
                    return file.Tag.Pictures.Length > 0 ? file.Tag.Pictures[0].Data.Data : null;
                }
            }
            catch (TagLib.UnsupportedFormatException)
            {
                return null;
            }
            catch (TagLib.CorruptFileException)
            {
                return null;
            }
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
