/*
 * Defines a disposable shell that can be run, and a factory that builds one from a text reader and
 * writer.
 */
using System;
using System.Dynamic;
using System.IO;

namespace CyreTro.MediaServer.Server
{
    public interface IMediaShell : IDisposable
    {
        void Run();
    }

    public interface IMediaShellFactory
    {
        IMediaShell CreateMediaShell(TextReader aReader, TextWriter aWriter);
    }
}
