using System.Net;
using System.Net.Sockets;

namespace GClient.Tests;

internal static class Loopback
{
    /// <summary>
    /// A free loopback port below Linux's ephemeral range, so that no outgoing connection of another
    /// test takes it before a stand-in binds it.
    /// </summary>
    public static int FreePort()
    {
        while (true)
        {
            var port = Random.Shared.Next(20000, 32000);
            try
            {
                using var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                return port;
            }
            catch (SocketException) { }
        }
    }
}
