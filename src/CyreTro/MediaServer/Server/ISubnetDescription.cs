namespace CyreTro.MediaServer.Server
{
    public interface ISubnetDescription
    {
        uint Subnet { get; }
        uint Address { get; }
        string AdapterName { get; }
        /// <summary>
        /// Subnet and Address are packed IPv4 values.
        /// </summary>
        string Id { get; } // unique id for settings db
    }
}
