// Stand-in for an ING payment terminal on the network: it speaks the terminal side of the protocol
// that IngTerminal reads, and computes its answer from the request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Peers
{
    /// <summary>
    /// A request is the transaction type, then 0x1C and tag+value for each field. The terminal
    /// answers ACK (0x06) and a heartbeat (0x11). A sale ("00") that carries fields is approved: a
    /// receipt part "990" + 0x1C + "RCP" + text comes first and waits for the "990" acknowledgement,
    /// then the answer "00" + 0x1C + one part a field, "F01" + the first field and so on. Any other
    /// request is answered "30" (Invalid ECR Parameter) with an "ERR" part that says why.
    /// </summary>
    public sealed class IngPeer : Peer
    {
        const byte Separator = 0x1C;

        public IngPeer(int port) : base(port)
        {
        }

        protected override void Serve(Socket client)
        {
            byte[] request = ReadMessage(client);
            if (request.Length == 0)
            {
                return;
            }
            string[] fields = Encoding.ASCII.GetString(request).Split((char)Separator);
            string type = fields[0];
            List<string> data = fields.Skip(1).Where(f => f.Length > 0).ToList();
            client.Send(new byte[] { 0x06, 0x11 });

            string answer;
            if (type == "00" && data.Count > 0)
            {
                client.Send(Encoding.ASCII.GetBytes("990" + (char)Separator + "RCPSALE " + string.Join(" ", data)));
                byte[] ack = ReadMessage(client);
                if (Encoding.ASCII.GetString(ack) != "990")
                {
                    return;
                }
                answer = "00" + string.Concat(data.Select((field, i) => (char)Separator + "F" + (i + 1).ToString("00") + field));
            }
            else
            {
                answer = "30" + (char)Separator + "ERR" + (data.Count == 0 ? "no fields" : "transaction type " + type + " not served");
            }
            client.Send(Encoding.ASCII.GetBytes(answer));
            AwaitClose(client);
        }
    }
}
