/*
 * Extends IHttpFramework with a watchable HTTP port string and a setter for it.
 */
using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface IHttpManager : IHttpFramework
    {
        IWatchable<string> HttpPort { get; }
        void SetHttpPort(string aValue);
    }
}
