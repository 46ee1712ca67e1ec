/*
 * Read-only settings that are looked up by string key through an indexer.
 */
namespace CyreTro.MediaServer.Server
{
    public interface ISettings
    {
        string this[string aKey] { get; }
    }
}
