// Stand-ins for the devices that the app talks to over the network or a cable, each listening on
// 127.0.0.1 until it is stopped: "ing PORT" (payment terminal, ING protocol), "verifone PORT" (payment
// terminal, Verifone protocol), "printer PORT FILE" (appends what it receives to FILE), "scale PORT
// WEIGHT" (streams the weight). A terminal computes its answer from the request it got.
using System;
using System.Threading;

namespace Peers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IDisposable peer = null;
            int port = args.Length >= 2 && int.TryParse(args[1], out int number) ? number : -1;
            if (args.Length == 2 && args[0] == "ing" && port >= 0)
            {
                peer = new IngPeer(port);
            }
            else if (args.Length == 2 && args[0] == "verifone" && port >= 0)
            {
                peer = new VerifonePeer(port);
            }
            else if (args.Length == 3 && args[0] == "printer" && port >= 0)
            {
                peer = new PrinterPeer(port, args[2]);
            }
            else if (args.Length == 3 && args[0] == "scale" && port >= 0
                && decimal.TryParse(args[2], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal weight))
            {
                peer = new ScalePeer(port, weight);
            }
            if (peer == null)
            {
                Console.Error.WriteLine("usage: Peers ing PORT | verifone PORT | printer PORT FILE | scale PORT WEIGHT");
                return 2;
            }
            Console.WriteLine(args[0] + " listening on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
