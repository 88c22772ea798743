/*
 * Reports a socket as closed when a one-microsecond read poll succeeds yet no bytes are available,
 * or when polling throws.
 */
using System.Net.Sockets;

namespace SelsaRo
{
    internal static class SocketExtensions
    {
        public static bool IsConnected(this Socket socket)
        {
            try
            {
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
