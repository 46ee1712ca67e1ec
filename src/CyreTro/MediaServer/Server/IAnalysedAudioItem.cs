namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// One analysed audio file of a folder, with its name and metadata.
    /// </summary>
    public interface IAnalysedAudioItem : IAnalysedItem
    {
    }
}
