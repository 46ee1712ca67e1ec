using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CyreTro.Http
{
    /// <summary>
    /// Per-request view given to HTTP handlers: path elements consumed through Pop and Peek,
    /// request data, and response settings.
    /// </summary>
    public interface IHttpEnvironment
    {
        /// <summary>
        /// Get the number of remaining entries in FullPath that are still
        /// accessible through Pop.
        /// </summary>
        UInt32 Count { get; }
        /// <summary>
        /// Get the next leading unread path element.
        /// </summary>
        string Pop { get; }
        /// <summary>
        /// Get the next leading unread path element.
        /// </summary>
        string Peek { get; }
        /// <summary>
        /// Get the still unread path elements
        /// </summary>
        IEnumerable<string> Remainder { get; }
        /// <summary>
        /// Get the full path
        /// </summary>
        string FullPath { get; }
        /// <summary>
        /// Get the http version received from the client
        /// </summary>
        string Version { get; }
        /// <summary>
        /// Get the http method received from the client
        /// </summary>
        string Method { get; }
        /// <summary>
        /// Get the scheme (i.e, http, https, ftp, ...) of the request
        /// </summary>
        string Scheme { get; }
        /// <summary>
        /// Get the query portion of the path (the part after the ?)
        /// </summary>
        string Query { get; }
        /// <summary>
        /// Get a collection mapping request header names to all unread values
        /// Only populated after the headers have been read in.
        /// </summary>
        IDictionary<string, string[]> RequestHeaders { get; }
        /// <summary>
        /// Get the HTTP protocol version of the request
        /// </summary>
        string RequestProtocol { get; }
        /// <summary>
        /// Get the stream based on the request. If all the request body has
        /// not yet been read, reading from the stream will cause those bytes
        /// to be read. Therefore this should be used INSTEAD of directly
        /// accessing the internal stream.
        /// </summary>
        Stream RequestBody { get; }

        /// <summary>
        /// Get and set the status code to send back in the response. Has a
        /// default value.
        /// </summary>
        int StatusCode { get; set; }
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
        string ResponseProtocol { get; set; }
        /// <summary>
        /// Get the collection of response headers. These will be sent back to
        /// the client at the first Write, Flush or Close.
        /// </summary>
        IDictionary<string, string[]> ResponseHeaders { get; }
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
        Stream ResponseBody { get; }
        /// <summary>
        /// Gets a token that indicates if the server is still running.
        /// If this is cancelled, the HTTP handler should end as soon as possible.
        /// </summary>
        CancellationToken CancellationToken { get; }
        /// <summary>
        /// A helper method that sets the response body to the specified value
        /// and mime type, and then calls Close to serialize the response. Does
        /// not allow adding any more data as the Close method is called.
        /// Any buffered data used by sibling handlers before this call will
        /// be discarded.
        /// </summary>
        /// <param name="aValue"></param>
        /// <param name="aMimeType"></param>
        void FlushSend(byte[] aValue, string aMimeType);
        /// <summary>
        /// Shorthand for FlushSend with an HTML body. The params overload formats aValue with
        /// aParameters first.
        /// </summary>
        void FlushSendHtml(string aValue);
        void FlushSendHtml(string aValue, params object[] aParameters);
        /// <summary>
        /// Shorthand for FlushSend with a JSON body. The params overload formats aValue with
        /// aParameters first.
        /// </summary>
        void FlushSendJson(string aValue);
        void FlushSendJson(string aValue, params object[] aParameters);
        /// <summary>
        /// A helper method that sets the response status code to 404 (not
        /// found) with a simple default reason phrase, and clears any buffered
        /// results and calls Close.
        /// </summary>
        void FlushSendNotFound();
        /// <summary>
        /// A helper method that sets the response status code to 500 (server
        /// error) with a simple default reason phrase, and clears any buffered
        /// results and calls Close.
        /// </summary>
        void FlushSendInternalServerError(Exception aException);
    }
}
