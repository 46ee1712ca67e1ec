namespace CyreTro.Os.App
{
    /// <summary>
    /// The realm a request asks in and a tag belongs to. Items store the realm's name as their
    /// System.Realm value.
    /// </summary>
    public enum TagRealm
    {
        Internal,
        Server,
        Playlist,
        Persistent
    }

    /// <summary>
    /// A metadata tag. The tag manager holds one instance per id, so tags compare with ==; the id
    /// is stored in the database and never changes.
    /// </summary>
    public interface ITag
    {
        uint Id { get; }
        /// <summary>
        /// Tags belonging to a key tag are named with the key's name and a dot, e.g. "album.title".
        /// </summary>
        string Name { get; }
        TagRealm Realm { get; }
        bool IsKey { get; }
        /// <summary>
        /// Values of searchable tags are also written to the free-text index.
        /// </summary>
        bool IsSearchable { get; }
        bool IsArticled { get; }
    }
}
