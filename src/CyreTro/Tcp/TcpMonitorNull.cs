namespace CyreTro.Tcp
{
    /// <summary>
    /// Monitor that ignores every buffer.
    /// </summary>
    internal class TcpMonitorNull : ITcpMonitor
    {
        public void Send(uint aId, byte[] aBuffer)
        {
        }

        public void Receive(uint aId, byte[] aBuffer)
        {
        }
    }
}
