namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// A stored item. Its text form is its key.
    /// </summary>
    public interface IItem
    {
    }

    /// <summary>
    /// A set of items chosen by filters; null stands for the whole database.
    /// </summary>
    public interface ISet
    {
    }
}
