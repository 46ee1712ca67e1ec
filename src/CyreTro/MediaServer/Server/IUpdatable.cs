/*
 * Exposes a single Update call that returns a uint.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IUpdatable
    {
        uint Update();
    }
}
