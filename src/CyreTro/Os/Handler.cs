/*
 * Holds small adapters used by the host. Handler exposes a WatchableThread as its own
 * IWatchableThread and offers an empty set of host services. HttpAdapter presents an HTTP
 * environment as an app request, and Query parses a query string into name–value attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    public class HandlerMediaEndpoint : IHandlerMediaEndpoint
    {
        private readonly string iId;
        private readonly string iUri;

        public HandlerMediaEndpoint(string aId, string aUri)
        {
            iId = aId;
            iUri = aUri;
        }

        public string Id { get { return iId; } }

        public string Uri { get { return iUri; } }
    }

    /// <summary>
    /// Every IWatchableThread call is forwarded to one WatchableThread built with the given
    /// exception reporter, and disposing the handler waits for queued work to end.
    /// </summary>
    public class Handler : IHandler, IWatchableThread, IDisposable
    {
        private readonly WatchableThread iWatchableThread;

        public Handler(Action<Exception> aExceptionReporter)
        {
            iWatchableThread = new WatchableThread(aExceptionReporter);
            HostServices = new HostServices(new Dictionary<string, object>());
        }

        public IHandlerNetwork Network
        {
            // No network is provided; callers get null.
            get { return null; }
        }

        public IHostServices HostServices { get; private set; }

        public void Assert()
        {
            iWatchableThread.Assert();
        }

        public void Schedule(Action aAction)
        {
            iWatchableThread.Schedule(aAction);
        }

        public void Execute(Action aAction)
        {
            iWatchableThread.Execute(aAction);
        }

        public void Dispose()
        {
            iWatchableThread.Dispose();
        }
    }

    public class HttpAdapter : CyreTro.Os.App.IHttpRequest
    {
        private readonly IHttpEnvironment iEnvironment;

        public HttpAdapter(IHttpEnvironment aEnvironment)
        {
            iEnvironment = aEnvironment;
        }

        /// <summary>
        /// Path is the environment's Remainder, the path segments handed to this handler.
        /// </summary>
        public IEnumerable<string> Path { get { return iEnvironment.Remainder; } }

        public string Version { get { return iEnvironment.Version; } }

        public string Method { get { return iEnvironment.Method; } }

        public string Scheme { get { return iEnvironment.Scheme; } }

        public string Query { get { return iEnvironment.Query; } }

        public IDictionary<string, string[]> RequestHeaders { get { return iEnvironment.RequestHeaders; } }

        public string RequestProtocol { get { return iEnvironment.RequestProtocol; } }

        public Stream RequestBody { get { return iEnvironment.RequestBody; } }

        public int StatusCode
        {
            get { return iEnvironment.StatusCode; }
            set { iEnvironment.StatusCode = value; }
        }

        public string ReasonPhrase
        {
            get { return iEnvironment.ReasonPhrase; }
            set { iEnvironment.ReasonPhrase = value; }
        }

        public string ResponseProtocol
        {
            get { return iEnvironment.ResponseProtocol; }
            set { iEnvironment.ResponseProtocol = value; }
        }

        public IDictionary<string, string[]> ResponseHeaders { get { return iEnvironment.ResponseHeaders; } }

        public Stream ResponseBody { get { return iEnvironment.ResponseBody; } }

        public CancellationToken CancellationToken { get { return iEnvironment.CancellationToken; } }
    }

    public class Query : IAttributes
    {
        private readonly Dictionary<string, string> iValues;

        /// <summary>
        /// For example, " a = 1 &amp;b=2" gives a = "1" and b = "2". A pair without "=" is skipped,
        /// and "x=1=2" gives x = "1=2" because the split stops at two parts. Values are not
        /// URL-decoded.
        /// </summary>
        public Query(string aQuery)
        {
            iValues = new Dictionary<string, string>();

            string[] pairs = aQuery.Split(new char[] { '&' });

            foreach (string pair in pairs) {
                string[] parts = pair.Split(new char[] { '=' }, 2);

                if (parts.Length == 2) {
                    string name = parts[0].Trim();
                    string value = parts[1].Trim();
                    // A repeated name throws ArgumentException from Dictionary.Add.
                    iValues.Add(name, value);
                }
            }
        }

        public string this[string aName]
        {
            get {
                string value;

                if (iValues.TryGetValue(aName, out value)) {
                    return value;
                }

                // A name that is absent gives null instead of throwing.
                return null;
            }
        }
    }
}
