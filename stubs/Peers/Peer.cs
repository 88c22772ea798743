// Stand-in: the listening part that every stand-in device in this folder shares.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Peers
{
    /// <summary>
    /// Accepts connections on 127.0.0.1 and serves each on its own thread until disposed.
    /// </summary>
    public abstract class Peer : IDisposable
    {
        readonly TcpListener listener;

        protected Peer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        void Accept()
        {
            try
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    new Thread(() =>
                    {
                        try
                        {
                            using (client)
                            {
                                Serve(client);
                            }
                        }
                        catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is System.IO.IOException)
                        {
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        protected abstract void Serve(Socket client);

        /// <summary>
        /// Reads what the client sends until it pauses for idleMillis; empty when it closed or sent
        /// nothing within waitMillis.
        /// </summary>
        protected static byte[] ReadMessage(Socket client, int idleMillis = 300, int waitMillis = 30000)
        {
            List<byte> message = new List<byte>();
            byte[] buffer = new byte[4096];
            int wait = waitMillis;
            while (client.Poll(wait * 1000, SelectMode.SelectRead))
            {
                int count = client.Receive(buffer);
                if (count == 0)
                {
                    break;
                }
                message.AddRange(new ArraySegment<byte>(buffer, 0, count));
                wait = idleMillis;
            }
            return message.ToArray();
        }

        /// <summary>
        /// Waits until the client closes its side.
        /// </summary>
        protected static void AwaitClose(Socket client)
        {
            byte[] buffer = new byte[256];
            while (client.Receive(buffer) > 0)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
