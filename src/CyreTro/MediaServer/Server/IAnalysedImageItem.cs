namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// One analysed image file of a folder, with its name and metadata.
    /// </summary>
    public interface IAnalysedImageItem : IAnalysedItem
    {
    }
}
