/*
 * Gives a subnet's name and whether it is active.
 */
namespace CyreTro.MediaServer.Server
{
    public interface ISubnetStatus
    {
        string Name { get; }
        bool Active { get; }
    }
}
