/*
 * Handles one parsed request with its response handler, cancellation token and completion
 * callback.
 */
using System;
using System.Threading;

namespace CyreTro.Http
{
    internal interface IHttpSessionHandler
    {
        void Process(IHttpRequest aRequest, IHttpResponseHandler aResponseHandler, CancellationToken aCancellationToken, Action aCallback);
    }
}
