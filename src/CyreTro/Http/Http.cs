/*
 * Declares the contracts for serving content over HTTP and for handling images. A locator maps
 * request path segments and a query string to a resource. A resource reports its size in bytes and
 * its MIME type, and opens a disposable stream that is consumed by discarding or reading counts of
 * bytes. The image analyser reads an image's properties, or makes a resized copy, from a file
 * path, a byte array or a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyreTro.Http
{
    public interface IHttpResource
    {
        uint Bytes { get; }
        string MimeType { get; }
        IHttpResourceStream Open();
    }

    public interface IImageResourceLocator
    {
        IHttpResource Find(string aFilename, string aQuery);
        /// <summary>
        /// Overload of Find for image bytes already held in memory, as opposed to the filename form
        /// above.
        /// </summary>
        IHttpResource Find(byte[] aFileData, string aQuery);
    }

    public interface IHttpResourceLocator
    {
        IHttpResource Find(IEnumerable<string> aPath, string aQuery);
    }

    public interface IHttpResourceStream : IDisposable
    {
        void Discard(uint aBytes);
        byte[] Read(uint aBytes);
    }

    public interface IImageAnalyser
    {
        IImageData GetImageData(string aPath);
        IImageData GetImageData(byte[] aImageData);
        IImageData GetImageData(Stream aImageStream);
        IImageFile ResizeImageFile(string aPath, uint aMaxDimension);
        IImageFile ResizeImageFile(byte[] aImageData, uint aMaxDimension);
        IImageFile ResizeImageFile(Stream aImageStream, uint aMaxDimension);
    }

    public interface IImageData
    {
        string MimeType { get; }
        uint Width { get; }
        uint Height { get; }
        uint BitDepth { get; }
    }

    public interface IImageFile
    {
        string MimeType { get; }
        uint Width { get; }
        uint Height { get; }
        uint BitDepth { get; }
        byte[] Data { get; }
    }
}
