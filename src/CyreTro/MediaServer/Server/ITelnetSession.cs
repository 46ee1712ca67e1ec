/*
 * A factory builds a session around a NetworkStream, and Process then runs that session.
 */
using System.Net.Sockets;

namespace CyreTro.MediaServer.Server
{
    public interface ITelnetSession
    {
        void Process();
    }

    public interface ITelnetSessionFactory
    {
        ITelnetSession Create(NetworkStream aStream);
    }
}
