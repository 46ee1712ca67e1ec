/*
 * Parses one HTTP request from header lines already read off a connection, gives a handler its
 * path, query, headers and body, and builds the response. Parse checks the request line and
 * headers and builds the environment, whose request body reads at most Content-Length bytes from
 * the shared ITcpStream. Writes to ResponseBody pass through HttpResponseBody into StreamWrite,
 * which fills a memory buffer and calls Send once it holds kBufferBytes. Send writes the status
 * line and headers the first time it runs, then the buffered bytes, framed as chunks when chunked.
 * Close sends what is left and the closing chunk; after it, further writes throw. KeepAlive is set
 * from the request and response headers and tells the caller whether the connection can carry
 * another request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;

using CyreTro.Tcp;

namespace CyreTro.Http
{
    /// <summary>
    /// One request on a connection and its response. The response is buffered: when it fits in
    /// kBufferBytes it goes out on Close with a Content-Length; a longer body, or one flushed
    /// early, goes out as it is written, with the handler's Content-Length or else chunked (HTTP/1.1)
    /// or delimited by closing the connection (HTTP/1.0).
    /// </summary>
    internal class HttpEnvironment : IHttpEnvironment, IHttpResponseStream
    {
        /// <summary>
        /// Once the buffered body reaches this many bytes, Send(false) runs and the headers go out
        /// without a known length; SkipRequestBody also reads in blocks of this size.
        /// </summary>
        private const int kBufferBytes = 65536;
        private const string kProtocol10 = "HTTP/1.0";
        private const string kProtocol11 = "HTTP/1.1";
        private const string kContentLength = "Content-Length";
        private const string kContentType = "Content-Type";
        private const string kConnection = "Connection";

        private readonly ITcpStream iStream;
        private readonly string iMethod;
        private readonly string iFullPath;
        private readonly string[] iPath;
        private readonly string iQuery;
        private readonly string iRequestProtocol;
        private readonly IDictionary<string, string[]> iRequestHeaders;
        private readonly HttpRequestBody iRequestBody;
        private readonly IDictionary<string, string[]> iResponseHeaders;
        private readonly HttpResponseBody iResponseBody;
        private readonly MemoryStream iBuffer;
        /// <summary>
        /// Index into iPath of the next segment Peek or Pop returns; it only grows, so Count and
        /// Remainder shrink as segments are popped.
        /// </summary>
        private int iIndex;
        private int iStatusCode;
        private string iReasonPhrase;
        private string iResponseProtocol;
        /// <summary>
        /// Set by the first Send; after it the status line and headers can no longer change.
        /// </summary>
        private bool iHeadersSent;
        /// <summary>
        /// Chosen once in Send; when set, every body write is framed as a chunk and Close adds the
        /// zero-length last chunk.
        /// </summary>
        private bool iChunked;
        /// <summary>
        /// Set by the first Close; it makes Close, StreamFlush and FlushSendStatus do nothing and
        /// makes StreamWrite throw.
        /// </summary>
        private bool iClosed;
        /// <summary>
        /// Starts from the request's protocol and Connection header and can only be turned off
        /// later: by FlushSendStatus after headers are out, by Send for an HTTP/1.0 body of unknown
        /// length, or by a response Connection: close.
        /// </summary>
        private bool iKeepAlive;

        private HttpEnvironment(ITcpStream aStream, string aMethod, string aFullPath, string aQuery, string aProtocol, IDictionary<string, string[]> aHeaders, long aContentLength)
        {
            iStream = aStream;
            iMethod = aMethod;
            iFullPath = aFullPath;
            // Empty segments are dropped and each segment is percent-decoded after splitting, so
            // "/a//b%2Fc/" gives ["a", "b/c"]: an encoded slash stays inside its segment.
            iPath = aFullPath.Split('/').Where(s => s.Length > 0).Select(s => Uri.UnescapeDataString(s)).ToArray();
            iQuery = aQuery;
            iRequestProtocol = aProtocol;
            iRequestHeaders = aHeaders;
            // The body reader shares the connection stream and is limited to the declared length,
            // which is 0 when no Content-Length was sent.
            iRequestBody = new HttpRequestBody(aStream, aContentLength);
            iResponseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            iResponseBody = new HttpResponseBody(this);
            iBuffer = new MemoryStream();
            iStatusCode = 200;
            // Responses default to HTTP/1.1 whatever the request's version; a handler can change
            // this through ResponseProtocol.
            iResponseProtocol = kProtocol11;
            string connection = Header(kConnection);
            // HTTP/1.1 keeps the connection unless Connection lists close; HTTP/1.0 closes it
            // unless Connection lists keep-alive. Header joins repeated Connection lines first, so
            // a token in any of them counts.
            iKeepAlive = (aProtocol == kProtocol11) ? !HasToken(connection, "close") : HasToken(connection, "keep-alive");
        }

        /// <summary>
        /// Returns null for a malformed request line or header line, or a bad Content-Length.
        /// </summary>
        public static HttpEnvironment Parse(ITcpStream aStream, IList<string> aLines)
        {
            // The request line must have exactly three space-separated parts: a non-empty method,
            // a target starting with '/', and exactly HTTP/1.0 or HTTP/1.1. A double space or an
            // absolute-form target fails here.
            string[] request = aLines[0].Split(' ');
            if (request.Length != 3 || request[0].Length == 0 || !request[1].StartsWith("/", StringComparison.Ordinal) || (request[2] != kProtocol10 && request[2] != kProtocol11))
            {
                return null;
            }
            Dictionary<string, string[]> headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in aLines.Skip(1))
            {
                int colon = line.IndexOf(':');
                // A line with no colon, with the colon first, or with leading whitespace (a folded
                // continuation line) makes the whole request malformed.
                if (colon <= 0 || line[0] == ' ' || line[0] == '\t')
                {
                    return null;
                }
                string name = line.Substring(0, colon);
                // The name is kept as sent and the value is trimmed. Names match without regard to
                // case, and a repeated header appends its value, so "Accept: a" then "accept: b"
                // give one entry holding ["a", "b"].
                string value = line.Substring(colon + 1).Trim();
                string[] values;
                headers[name] = headers.TryGetValue(name, out values) ? values.Concat(new string[] { value }).ToArray() : new string[] { value };
            }
            long length = 0;
            string[] lengths;
            // Only the first Content-Length value is parsed. NumberStyles.None allows digits only,
            // so a sign, inner whitespace or a value beyond long makes Parse return null.
            if (headers.TryGetValue(kContentLength, out lengths) && (!long.TryParse(lengths[0], NumberStyles.None, CultureInfo.InvariantCulture, out length)))
            {
                return null;
            }
            string target = request[1];
            // The query is everything after the first '?', without the '?'; "/a/b?x=1" gives path
            // "/a/b" and query "x=1". The full path is not decoded here; only the segments in
            // iPath are.
            int query = target.IndexOf('?');
            string path = (query < 0) ? target : target.Substring(0, query);
            return new HttpEnvironment(aStream, request[0], path, (query < 0) ? string.Empty : target.Substring(query + 1), request[2], headers, length);
        }

        private string Header(string aName)
        {
            string[] values;
            if (iRequestHeaders.TryGetValue(aName, out values))
            {
                // Repeated values are joined with commas into one string; the result is null when
                // the header is absent.
                return string.Join(",", values);
            }
            return null;
        }

        private static bool HasToken(string aValue, string aToken)
        {
            // Comma-separated tokens are trimmed and compared ignoring case, so "Keep-Alive,
            // Upgrade" holds "keep-alive". A null value holds no token.
            return aValue != null && aValue.Split(',').Any(t => string.Equals(t.Trim(), aToken, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the connection can carry another request once this one is closed.
        /// </summary>
        public bool KeepAlive
        {
            get { return iKeepAlive; }
        }

        /// <summary>
        /// Reads past what the handler left of the request body. False if the connection ended.
        /// </summary>
        public bool SkipRequestBody()
        {
            // Discarding the rest of the body leaves the connection at the first byte of the next
            // request's headers. Read sets Remaining to 0 when the connection ends, so the loop
            // ends in either case.
            byte[] buffer = new byte[kBufferBytes];
            while (iRequestBody.Remaining > 0)
            {
                if (iRequestBody.Read(buffer, 0, buffer.Length) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        public uint Count
        {
            // iIndex never exceeds iPath.Length, because Pop only advances when Peek found a
            // segment, so the cast cannot wrap.
            get { return (uint)(iPath.Length - iIndex); }
        }

        public string Pop
        {
            get
            {
                string value = Peek;
                if (value != null)
                {
                    iIndex++;
                }
                return value;
            }
        }

        /// <summary>
        /// Null when no path elements are left.
        /// </summary>
        public string Peek
        {
            get { return (iIndex < iPath.Length) ? iPath[iIndex] : null; }
        }

        public IEnumerable<string> Remainder
        {
            // The unpopped segments as a new array; it is empty once every segment has been
            // popped.
            get { return iPath.Skip(iIndex).ToArray(); }
        }

        public string FullPath
        {
            get { return iFullPath; }
        }

        /// <summary>
        /// The version number of the request protocol, such as "1.1".
        /// </summary>
        public string Version
        {
            // Strips the five-character "HTTP/" prefix; Parse admits only HTTP/1.0 or HTTP/1.1, so
            // the result is "1.0" or "1.1".
            get { return iRequestProtocol.Substring(5); }
        }

        public string Method
        {
            get { return iMethod; }
        }

        public string Scheme
        {
            get { return "http"; }
        }

        public string Query
        {
            get { return iQuery; }
        }

        public IDictionary<string, string[]> RequestHeaders
        {
            get { return iRequestHeaders; }
        }

        public string RequestProtocol
        {
            get { return iRequestProtocol; }
        }

        public Stream RequestBody
        {
            get { return iRequestBody; }
        }

        public int StatusCode
        {
            get { return iStatusCode; }
            set { iStatusCode = value; }
        }

        public string ReasonPhrase
        {
            // An unset or empty phrase falls back to the standard description for the current code
            // from HttpWorkerRequest, so 404 gives "Not Found".
            get { return string.IsNullOrEmpty(iReasonPhrase) ? HttpWorkerRequest.GetStatusDescription(iStatusCode) : iReasonPhrase; }
            set { iReasonPhrase = value; }
        }

        public string ResponseProtocol
        {
            get { return iResponseProtocol; }
            set
            {
                // Any value other than HTTP/1.0, compared ignoring case, becomes HTTP/1.1, so only
                // the two constants are stored. This changes the status line only; Send decides on
                // chunking from the request's protocol.
                if (string.Equals(value, kProtocol10, StringComparison.OrdinalIgnoreCase))
                {
                    iResponseProtocol = kProtocol10;
                }
                else
                {
                    iResponseProtocol = kProtocol11;
                }
            }
        }

        public IDictionary<string, string[]> ResponseHeaders
        {
            get { return iResponseHeaders; }
        }

        public Stream ResponseBody
        {
            get { return iResponseBody; }
        }

        public CancellationToken CancellationToken
        {
            // Taken from the connection stream, not from the request, so every request on one
            // connection sees the same token.
            get { return iStream.CancellationToken; }
        }

        public void FlushSend(byte[] aValue, string aMimeType)
        {
            // Before the headers go out, anything already buffered is dropped and the headers are
            // set to this body's type and exact length, so the response is just aValue. After
            // that, aValue is only appended to the body already under way.
            if (!iHeadersSent)
            {
                iBuffer.SetLength(0);
                iResponseHeaders[kContentType] = new string[] { aMimeType };
                iResponseHeaders[kContentLength] = new string[] { aValue.Length.ToString(CultureInfo.InvariantCulture) };
            }
            StreamWrite(aValue, 0, aValue.Length);
            // Close sends the body and ends the response; a second FlushSend then throws from
            // StreamWrite.
            Close();
        }

        public void FlushSendHtml(string aValue)
        {
            FlushSend(Encoding.UTF8.GetBytes(aValue), "text/html; charset=utf-8");
        }

        public void FlushSendHtml(string aValue, params object[] aParameters)
        {
            // aValue is a composite format string, so literal braces in it must be doubled.
            FlushSendHtml(string.Format(aValue, aParameters));
        }

        public void FlushSendJson(string aValue)
        {
            FlushSend(Encoding.UTF8.GetBytes(aValue), "application/json; charset=utf-8");
        }

        public void FlushSendJson(string aValue, params object[] aParameters)
        {
            FlushSendJson(string.Format(aValue, aParameters));
        }

        public void FlushSendNotFound()
        {
            FlushSendStatus(404);
        }

        public void FlushSendInternalServerError(Exception aException)
        {
            FlushSendStatus(500);
        }

        /// <summary>
        /// Once the headers are out the status can no longer change: the connection is then closed
        /// after the response so the client sees it cut short.
        /// </summary>
        private void FlushSendStatus(int aStatusCode)
        {
            // A response that is already closed keeps what it sent.
            if (iClosed)
            {
                return;
            }
            if (iHeadersSent)
            {
                // Finish will not read another request after this, so the connection ends once
                // this response is out.
                iKeepAlive = false;
            }
            else
            {
                // The handler's output is discarded: buffered bytes and the body headers go, so
                // Close sends an empty body with Content-Length 0 and the default phrase for the
                // new code. Any other headers the handler set stay.
                iStatusCode = aStatusCode;
                iReasonPhrase = null;
                iBuffer.SetLength(0);
                iResponseHeaders.Remove(kContentType);
                iResponseHeaders.Remove(kContentLength);
            }
            Close();
        }

        public void Close()
        {
            if (iClosed)
            {
                return;
            }
            // Set before sending, so a second Close does nothing even if Send throws.
            iClosed = true;
            // With headers still unsent, the buffer holds the whole body and its length becomes
            // the Content-Length.
            Send(true);
            // The zero-length chunk ends a chunked body; a HEAD response carries no body, so it
            // gets no closing chunk.
            if (iChunked && iMethod != "HEAD")
            {
                iStream.Write(Encoding.ASCII.GetBytes("0\r\n\r\n"));
            }
        }

        public void StreamClose()
        {
            Close();
        }

        public void StreamFlush()
        {
            if (!iClosed)
            {
                // Flushing commits the headers: if they are not yet sent they go out as for a body
                // of unknown length, which is chunked for an HTTP/1.1 request.
                Send(false);
            }
        }

        public void StreamWrite(byte[] aBuffer, int aOffset, int aCount)
        {
            if (iClosed)
            {
                // Writing after Close throws, as writing to a disposed stream does.
                throw new ObjectDisposedException("ResponseBody");
            }
            iBuffer.Write(aBuffer, aOffset, aCount);
            // The threshold decides when to send, not how much: one write of 100000 bytes causes
            // one Send of all 100000 bytes.
            if (iBuffer.Length >= kBufferBytes)
            {
                Send(false);
            }
        }

        /// <summary>
        /// Sends the headers if not yet sent, then the buffered body. aComplete says the buffer
        /// holds the rest of the body, so its length can be given.
        /// </summary>
        private void Send(bool aComplete)
        {
            if (!iHeadersSent)
            {
                iHeadersSent = true;
                // A Content-Length the handler set is kept as it stands; without one, the framing
                // is chosen here.
                if (!iResponseHeaders.ContainsKey(kContentLength))
                {
                    if (aComplete)
                    {
                        // The buffer holds the whole body, so its length is exact: 12 bytes of
                        // HTML give Content-Length: 12.
                        iResponseHeaders[kContentLength] = new string[] { iBuffer.Length.ToString(CultureInfo.InvariantCulture) };
                    }
                    else if (iRequestProtocol == kProtocol11)
                    {
                        // The body length is unknown and the request is HTTP/1.1, so chunked
                        // framing lets the connection stay open.
                        iChunked = true;
                        iResponseHeaders["Transfer-Encoding"] = new string[] { "chunked" };
                    }
                    else
                    {
                        // An HTTP/1.0 body with no length ends when the connection closes, so the
                        // connection cannot be kept.
                        iKeepAlive = false;
                    }
                }
                string[] connection;
                // A handler's Connection: close wins; whatever the handler set is then replaced by
                // a single value that matches iKeepAlive.
                if (iResponseHeaders.TryGetValue(kConnection, out connection) && HasToken(string.Join(",", connection), "close"))
                {
                    iKeepAlive = false;
                }
                iResponseHeaders[kConnection] = new string[] { iKeepAlive ? "keep-alive" : "close" };
                StringBuilder builder = new StringBuilder();
                // The status line uses the response protocol and ReasonPhrase, e.g. "HTTP/1.1 200
                // OK".
                builder.AppendFormat("{0} {1} {2}\r\n", iResponseProtocol, iStatusCode, ReasonPhrase);
                foreach (KeyValuePair<string, string[]> header in iResponseHeaders)
                {
                    // Each value of a header goes out on its own line.
                    foreach (string value in header.Value)
                    {
                        builder.AppendFormat("{0}: {1}\r\n", header.Key, value);
                    }
                }
                builder.Append("\r\n");
                iStream.Write(Encoding.UTF8.GetBytes(builder.ToString()));
            }
            // For HEAD the headers go out, including the length the body would have had, but the
            // body bytes are dropped.
            if (iBuffer.Length > 0 && iMethod != "HEAD")
            {
                if (iChunked)
                {
                    // The chunk size is in uppercase hex with no leading zeros: 65536 bytes give
                    // "10000\r\n".
                    iStream.Write(Encoding.ASCII.GetBytes(iBuffer.Length.ToString("X", CultureInfo.InvariantCulture) + "\r\n"));
                }
                // A new array each time: the stream queues it without a copy.
                iStream.Write(iBuffer.ToArray());
                if (iChunked)
                {
                    iStream.Write(Encoding.ASCII.GetBytes("\r\n"));
                }
            }
            // Cleared on every path, so bytes already sent or dropped for HEAD are never sent
            // again.
            iBuffer.SetLength(0);
        }
    }

    /// <summary>
    /// The request body: reads from the connection up to the request's Content-Length.
    /// </summary>
    internal class HttpRequestBody : Stream
    {
        private readonly ITcpStream iStream;
        /// <summary>
        /// Body bytes still to read; it reaches 0 at the end of the body or at the end of the
        /// connection.
        /// </summary>
        private long iRemaining;

        public HttpRequestBody(ITcpStream aStream, long aLength)
        {
            iStream = aStream;
            iRemaining = aLength;
        }

        public long Remaining
        {
            get { return iRemaining; }
        }

        public override int Read(byte[] aBuffer, int aOffset, int aCount)
        {
            // At the end of the body 0 comes back without touching the connection, so the bytes of
            // a following request stay unread.
            if (iRemaining == 0 || aCount == 0)
            {
                return 0;
            }
            int count = 0;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // The asynchronous ReadAtMost is made blocking: the caller waits on the event that
                // the callback sets with the byte count. The request is capped at the bytes left,
                // so with 10 remaining and aCount 4096 it asks for at most 10.
                iStream.ReadAtMost(
                    delegate(int aBytes)
                    {
                        count = aBytes;
                        done.Set();
                    }, aBuffer, aOffset, (int)Math.Min(aCount, iRemaining));
                done.WaitOne();
            }
            // 0 is the end of the connection: nothing more will come.
            iRemaining = (count == 0) ? 0 : iRemaining - count;
            return count;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// No length is offered: a reader checks Remaining or reads until Read returns 0.
        /// </summary>
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long aOffset, SeekOrigin aOrigin) { throw new NotSupportedException(); }
        public override void SetLength(long aValue) { throw new NotSupportedException(); }
        public override void Write(byte[] aBuffer, int aOffset, int aCount) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// The response body: hands writes, flushes and closing to its IHttpResponseStream.
    /// </summary>
    internal class HttpResponseBody : Stream
    {
        /// <summary>
        /// The owning environment; every write, flush and close is handed to it, so buffering and
        /// framing happen there.
        /// </summary>
        private readonly IHttpResponseStream iResponse;

        public HttpResponseBody(IHttpResponseStream aResponse)
        {
            iResponse = aResponse;
        }

        public override void Write(byte[] aBuffer, int aOffset, int aCount)
        {
            iResponse.StreamWrite(aBuffer, aOffset, aCount);
        }

        public override void Flush()
        {
            iResponse.StreamFlush();
        }

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                // Disposing the body closes the response, which sends any buffered bytes and ends
                // a chunked body.
                iResponse.StreamClose();
            }
            base.Dispose(aDisposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int Read(byte[] aBuffer, int aOffset, int aCount) { throw new NotSupportedException(); }
        public override long Seek(long aOffset, SeekOrigin aOrigin) { throw new NotSupportedException(); }
        public override void SetLength(long aValue) { throw new NotSupportedException(); }
    }
}
