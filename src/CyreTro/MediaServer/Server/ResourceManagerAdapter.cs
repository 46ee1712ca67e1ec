/*
 * Fetches a whole resource into memory for the device stack. It finds the resource by path
 * segments and query, reads it in chunks, and returns the bytes with their MIME type, or null when
 * nothing matches.
 */
using System.IO;

using CyreTro.Http;
using CyreTro.Net.Core;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Serves the device's resource space from an HTTP resource locator: the tail is split into
    /// path segments for the locator.
    /// </summary>
    public class ResourceManagerAdapter : IResourceManager
    {
        private const uint kChunk = 65536;

        private readonly IHttpResourceLocator iLocator;

        public ResourceManagerAdapter(IHttpResourceLocator aLocator)
        {
            iLocator = aLocator;
        }

        public byte[] Read(string aTail, string aQuery, out string aMimeType)
        {
            aMimeType = null;
            // A tail "a/b.jpg" becomes ["a", "b.jpg"]; a leading slash would add an empty first
            // segment.
            IHttpResource resource = iLocator.Find(aTail.Split('/'), aQuery);
            if (resource == null)
            {
                return null;
            }
            aMimeType = resource.MimeType;
            using (MemoryStream buffer = new MemoryStream())
            using (IHttpResourceStream stream = resource.Open())
            {
                uint remaining = resource.Bytes;
                while (remaining > 0)
                {
                    // At most 64 KiB per read: 150000 bytes take reads of 65536, 65536 and 18928.
                    byte[] bytes = stream.Read(remaining < kChunk ? remaining : kChunk);
                    if (bytes.Length == 0)
                    {
                        // An empty read ends the loop early, so the returned array can be shorter
                        // than Bytes.
                        break;
                    }
                    buffer.Write(bytes, 0, bytes.Length);
                    remaining -= (uint)bytes.Length;
                }
                return buffer.ToArray();
            }
        }

        public void Dispose()
        {
        }
    }
}
