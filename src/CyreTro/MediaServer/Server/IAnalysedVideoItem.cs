namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// One analysed video file of a folder, with its name and metadata.
    /// </summary>
    public interface IAnalysedVideoItem : IAnalysedItem
    {
    }
}
