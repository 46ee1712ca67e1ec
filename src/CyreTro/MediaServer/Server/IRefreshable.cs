/*
 * Anything that can be told to refresh itself through one parameterless call.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IRefreshable
    {
        void Refresh();
    }
}
