using System;
using System.Collections.Generic;
using System.IO;

namespace CyreTro.Http
{
    /// <summary>
    /// Defines a handler for a http response. When the owner first accesses the
    /// stream, the status code and headers will be sent back to the requester.
    /// </summary>
    public interface IHttpResponseHandler
    {
        /// <summary>
        /// Get and set the status code to send back in the response. Has a
        /// default value.
        /// </summary>
        Int32 StatusCode { get; set; }

        /// <summary>
        /// Get and set the reason phrase to send back in the response. Has a
        /// default value that will beused when ReasonPhrase is set to null or
        /// empty string.
        /// </summary>
        string ReasonPhrase { get; set; }

        /// <summary>
        /// Get the HTTP protocol version to use in the response. Has a default
        /// which will be used when ProtocolVersion is set to null or empty
        /// string. Will also only accept (1.1) or (1.0) case insensitively.
        /// </summary>
        string Protocol { get; set; }

        /// <summary>
        /// Get the collection of response headers. These will be sent back to
        /// the client at the first Write, Flush or Close.
        /// </summary>
        IDictionary<string, string[]> Headers { get; }

        /// <summary>
        /// Get the response stream to write data to. This stream has an
        /// internal buffer that will coalesce multiple writes into a single
        /// TCP packet, and will batch up writes the buffer is full.
        /// Using the Forward method to forward a buffer will always
        /// flush any bytes already copied to the internal buffer.
        /// If any writes occur (or flush occurs if writes were not attempted),
        /// the response headers with the given code, reason phrase and protocol
        /// version will be sent first before any response body is streamed in.
        /// </summary>
        Stream Stream { get; }

        /// <summary>
        /// Registers aCallback to run once the response has been completed.
        /// </summary>
        void Join(Action aCallback);

        void Close();
    }

    /// <summary>
    /// Low-level operations used by the response body stream.
    /// </summary>
    public interface IHttpResponseStream
    {
        void StreamClose();
        void StreamFlush();
        /// <summary>
        /// Writes aCount bytes from aBuffer starting at aOffset.
        /// </summary>
        void StreamWrite(byte[] aBuffer, int aOffset, int aCount);
    }
}
