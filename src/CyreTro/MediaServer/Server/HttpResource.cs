using System;
using System.IO;

using CyreTro.Http;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Base of the served resources: holds the mime type, which may be null when unknown.
    /// </summary>
    public class HttpResource
    {
        private readonly string iMimeType;

        public HttpResource(string aMimeType)
        {
            iMimeType = aMimeType;
        }

        public string MimeType
        {
            get { return iMimeType; }
        }
    }

    /// <summary>
    /// A file on disk. Its length is read at construction; each Open reads it from the start.
    /// </summary>
    public class HttpResourceFile : HttpResource, IHttpResource
    {
        private readonly string iPath;
        private readonly uint iBytes;

        public HttpResourceFile(string aMimeType, string aPath)
            : base(aMimeType)
        {
            iPath = aPath;
            iBytes = (uint)new FileInfo(aPath).Length;
        }

        public uint Bytes
        {
            get { return iBytes; }
        }

        public IHttpResourceStream Open()
        {
            return new HttpResourceStreamFile(File.OpenRead(iPath));
        }
    }

    class HttpResourceStreamFile : IHttpResourceStream
    {
        private readonly Stream iStream;

        public HttpResourceStreamFile(Stream aStream)
        {
            iStream = aStream;
        }

        public void Discard(uint aBytes)
        {
            iStream.Seek(aBytes, SeekOrigin.Current);
        }

        /// <summary>
        /// Fills the buffer unless the file ends first; at the end it returns an empty array.
        /// </summary>
        public byte[] Read(uint aBytes)
        {
            byte[] buffer = new byte[aBytes];
            int total = 0;
            int read;

            while (total < buffer.Length && (read = iStream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }

            Array.Resize(ref buffer, total);
            return buffer;
        }

        public void Dispose()
        {
            iStream.Dispose();
        }
    }
}
