// Stand-in for a printer, reached over the network, a USB cable or Bluetooth: it appends what it
// receives to a file.
using System.IO;
using System.Net.Sockets;

namespace Peers
{
    public sealed class PrinterPeer : Peer
    {
        readonly string file;

        public PrinterPeer(int port, string file) : base(port)
        {
            this.file = file;
        }

        protected override void Serve(Socket client)
        {
            byte[] buffer = new byte[8192];
            int count;
            while ((count = client.Receive(buffer)) > 0)
            {
                lock (this)
                {
                    using FileStream output = new FileStream(file, FileMode.Append);
                    output.Write(buffer, 0, count);
                }
            }
        }
    }
}
