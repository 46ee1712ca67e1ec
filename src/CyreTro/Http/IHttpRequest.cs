/*
 * Internal contracts for the HTTP layer: a parsed request exposes its method, path, query,
 * protocol, headers and body stream, and a parser hands each request it reads to a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyreTro.Http
{
    internal interface IHttpRequest
    {
        string Method { get; }
        string Path { get; }
        string Query { get; }
        string Protocol { get; }
        IDictionary<string, string[]> Headers { get; }
        Stream Stream { get; }
        void Join(Action aCallback);
        void Close();
    }

    internal interface IHttpRequestParser
    {
        void Read(Action<IHttpRequest> aCallback);
    }

    internal interface IHttpRequestStream
    {
        void StreamClose();
    }
}
