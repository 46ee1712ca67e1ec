/*
 * Scans one file and yields the IDatum values that describe it.
 */
using System.Collections.Generic;
using System.IO;

namespace CyreTro.MediaServer.Server
{
    public interface IMediaScanner
    {
        IEnumerable<IDatum> Scan(FileInfo aFile);
    }
}
