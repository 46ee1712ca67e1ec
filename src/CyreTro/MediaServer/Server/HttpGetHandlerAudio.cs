/*
 * HandleRequestGet asks the locator for the resource named by the request's remaining path and
 * query, and returns false when there is none. Otherwise it starts from the whole resource, lets
 * ParseRange narrow the span, and sets the length and type headers. It then copies the bytes after
 * skipping to the first one, in reads of at most 64 KiB.
 */
using System;
using System.Globalization;

using CyreTro.Http;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Serves what a resource locator finds for the path after the handler's prefix, whole or as
    /// one "Range: bytes=first-[last]" part (206 with Content-Range).
    /// </summary>
    public class HttpGetHandlerAudio : HttpGetHandler
    {
        private const uint kChunkBytes = 64 * 1024;
        private const string kDefaultMimeType = "application/octet-stream";

        private readonly IHttpResourceLocator iLocator;

        public HttpGetHandlerAudio(IHttpResourceLocator aLocator)
        {
            iLocator = aLocator;
        }

        protected override bool HandleRequestGet(IHttpEnvironment aEnvironment)
        {
            IHttpResource resource = iLocator.Find(aEnvironment.Remainder, aEnvironment.Query);
            if (resource == null)
            {
                return false;
            }

            uint total = resource.Bytes;
            uint first = 0;
            // For an empty resource last stays 0 instead of wrapping to uint.MaxValue. The total >
            // 0 test below also keeps ParseRange away from it, and the length comes out 0.
            uint last = total == 0 ? 0 : total - 1;

            string[] range;
            // Only the first value of the Range header is looked at. When it does not parse, the
            // status is left as it was and the whole resource is sent.
            if (aEnvironment.RequestHeaders.TryGetValue("Range", out range) && total > 0 && ParseRange(range[0], ref first, ref last))
            {
                aEnvironment.StatusCode = 206;
                aEnvironment.ResponseHeaders["Content-Range"] = new string[] { string.Format("bytes {0}-{1}/{2}", first, last, total) };
            }

            // For example, total 1000 with "bytes=200-" gives first 200, last 999, a length of
            // 800, and "bytes 200-999/1000".
            uint length = total == 0 ? 0 : last - first + 1;
            aEnvironment.ResponseHeaders["Content-Type"] = new string[] { resource.MimeType ?? kDefaultMimeType };
            aEnvironment.ResponseHeaders["Content-Length"] = new string[] { length.ToString(CultureInfo.InvariantCulture) };
            aEnvironment.ResponseHeaders["Accept-Ranges"] = new string[] { "bytes" };

            using (IHttpResourceStream stream = resource.Open())
            {
                stream.Discard(first);

                while (length > 0)
                {
                    byte[] data = stream.Read(Math.Min(length, kChunkBytes));
                    if (data.Length == 0)
                    {
                        // An empty read ends the loop so it cannot spin when the stream runs out
                        // before length reaches zero.
                        break;
                    }
                    aEnvironment.ResponseBody.Write(data, 0, data.Length);
                    length -= (uint)data.Length;
                }
            }

            return true;
        }

        /// <summary>
        /// Narrows first and last to the asked range; false when the range is not of that form or
        /// starts past the end, and the whole resource is sent.
        /// </summary>
        private static bool ParseRange(string aValue, ref uint aFirst, ref uint aLast)
        {
            if (!aValue.StartsWith("bytes="))
            {
                return false;
            }

            // "bytes=0-9,20-29" splits into three parts and "bytes=-500" leaves bounds[0] empty,
            // so both fail below and the whole resource is sent.
            string[] bounds = aValue.Substring(6).Split('-');
            uint first;
            uint last;
            if (bounds.Length != 2 || !uint.TryParse(bounds[0], out first) || first > aLast)
            {
                return false;
            }

            // A missing or too-large last byte is clamped to the end: with total 1000,
            // "bytes=100-" and "bytes=100-5000" both give last 999.
            if (!uint.TryParse(bounds[1], out last) || last > aLast)
            {
                last = aLast;
            }
            // A reversed range such as "bytes=500-100" is refused.
            if (last < first)
            {
                return false;
            }

            aFirst = first;
            aLast = last;
            return true;
        }
    }
}
