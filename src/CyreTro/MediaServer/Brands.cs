namespace CyreTro.MediaServer
{
    /// <summary>
    /// Album artist stored when no track names an artist.
    /// </summary>
    public static class Brands
    {
        public const string Unknown = "Unknown";
    }

    /// <summary>
    /// Album artist stored for an album of several artists; shown as the user's own text.
    /// </summary>
    public static class Coverage
    {
        public const string Various = "Various";
    }
}
