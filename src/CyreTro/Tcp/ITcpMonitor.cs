/*
 * Hook given each sent or received buffer, tagged with its session id.
 */
namespace CyreTro.Tcp
{
    internal interface ITcpMonitor
    {
        void Send(uint aId, byte[] aBuffer);
        void Receive(uint aId, byte[] aBuffer);
    }
}
