/*
 * Sets up a one-shot loopback TCP link between two processes. One side listens on a free port,
 * passes that port to a callback so the peer can be told where to connect, and waits for it. The
 * other side connects to that port.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
namespace Zenrofen.VPR.VPR28Extension
{
    public delegate void AfterListenDelegate(int port);
    public static class IpcHelper
    {
        public static Stream WaitForConnection(AfterListenDelegate afterListenDelegate)
        {
            using (var tcpListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Port 0 lets the system choose a free port, which the delegate then reports.
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
                tcpListener.Bind(localEndPoint);
                tcpListener.Listen(1);
                afterListenDelegate(((IPEndPoint)tcpListener.LocalEndPoint).Port);
                // Accept blocks until one client connects. The stream owns the accepted socket,
                // while the listener is closed when the using block ends.
                return new NetworkStream(tcpListener.Accept(), true);
            }

        }
        public static Stream Connect(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(IPAddress.Loopback, port);
            }
            catch
            {
                // Closing on failure keeps an unconnected socket from lingering before the error
                // is rethrown.
                socket.Close();
                throw;
            }
            return new NetworkStream(socket, true);
        }
        public static readonly int CloseProgramMessageId = 0;
        public static readonly int CopyFileMessageId = 1;
        public static readonly int CopyFileStatusMessageId = 1;
    }
}
