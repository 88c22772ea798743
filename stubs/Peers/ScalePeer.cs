// Stand-in for a USB-serial scale in continuous mode: it streams its weight in the '=' protocol.
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Peers
{
    /// <summary>
    /// Every 100 ms sends "=" and the weight as 8 characters ("0001.235" for 1.235 kg) in reverse
    /// order ("532.1000"), for as long as the connection stays open.
    /// </summary>
    public sealed class ScalePeer : Peer
    {
        readonly byte[] frame;

        public ScalePeer(int port, decimal weight) : base(port)
        {
            frame = Encoding.ASCII.GetBytes("=" + new string(weight.ToString("0000.000", CultureInfo.InvariantCulture).Reverse().ToArray()));
        }

        protected override void Serve(Socket client)
        {
            while (true)
            {
                client.Send(frame);
                Thread.Sleep(100);
            }
        }
    }
}
