// Stand-ins for the devices that the app talks to over the network or a cable, each listening on
// 127.0.0.1 until it is stopped: "ing PORT" (payment terminal, ING protocol). A terminal computes its
// answer from the request it got.
using System;
using System.Threading;

namespace Peers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IDisposable peer = null;
            if (args.Length == 2 && args[0] == "ing" && int.TryParse(args[1], out int port))
            {
                peer = new IngPeer(port);
            }
            if (peer == null)
            {
                Console.Error.WriteLine("usage: Peers ing PORT");
                return 2;
            }
            Console.WriteLine(args[0] + " listening on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
