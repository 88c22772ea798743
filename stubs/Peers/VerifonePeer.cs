// Stand-in for a Verifone payment terminal on the network: it speaks the terminal side of the framed
// JSON protocol that VeriTerminal reads, and computes its answer from the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Peers
{
    /// <summary>
    /// A frame is STX LF JSON LF ETX LF. The request {"message":"MSG","data":{"action",…,"data":…}}
    /// is answered by an {"message":"ACK"} frame, then a MSG frame whose data.data.host holds the
    /// responseCode and responseText. A Sale, Refund, Void or Reversal that carries its amounts or
    /// tranNo is approved ("00"), one that carries none is declined ("05"), any other action is
    /// refused ("12"); the answer echoes the action, the request's data and the total amount.
    /// </summary>
    public sealed class VerifonePeer : Peer
    {
        public VerifonePeer(int port) : base(port)
        {
        }

        protected override void Serve(Socket client)
        {
            string frame = ReadFrame(client);
            if (frame == null)
            {
                return;
            }
            JsonNode request = JsonNode.Parse(frame)["data"];
            string action = (string)request["action"];
            JsonNode data = request["data"]?["data"];

            string code = "00";
            string text = "APPROVED";
            decimal total = 0;
            switch (action)
            {
                case "Sale":
                    total = Amount(data, "baseAmount") + Amount(data, "tipAmount") + Amount(data, "taxAmount");
                    break;
                case "Refund":
                    total = Amount(data, "totalAmount");
                    break;
                case "Reversal":
                    total = Amount(data, "authorizedAmount");
                    break;
                case "Void":
                    break;
                default:
                    code = "12";
                    text = "UNSUPPORTED ACTION " + action;
                    break;
            }
            if (code == "00" && (action == "Void" || action == "Reversal" ? string.IsNullOrEmpty((string)data?["tranNo"]) : total <= 0))
            {
                code = "05";
                text = "DECLINED: " + (action == "Void" || action == "Reversal" ? "no tranNo" : "no amount");
            }

            Send(client, new JsonObject { ["message"] = "ACK" });
            Send(client, new JsonObject
            {
                ["message"] = "MSG",
                ["data"] = new JsonObject
                {
                    ["action"] = action,
                    ["requestId"] = (string)request["requestId"],
                    ["data"] = new JsonObject
                    {
                        ["host"] = new JsonObject { ["responseCode"] = code, ["responseText"] = text },
                        ["totalAmount"] = total.ToString("0.00", CultureInfo.InvariantCulture),
                        ["request"] = data?.DeepClone(),
                    },
                },
            });
            AwaitClose(client);
        }

        static decimal Amount(JsonNode data, string name)
        {
            return decimal.TryParse((string)data?[name], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) ? amount : 0;
        }

        /// <summary>
        /// The JSON between STX and ETX, or null when the client closed first.
        /// </summary>
        static string ReadFrame(Socket client)
        {
            List<byte> frame = new List<byte>();
            byte[] one = new byte[1];
            bool started = false;
            while (client.Receive(one) == 1)
            {
                if (one[0] == 0x02)
                {
                    started = true;
                }
                else if (one[0] == 0x03 && started)
                {
                    return Encoding.ASCII.GetString(frame.ToArray());
                }
                else if (started)
                {
                    frame.Add(one[0]);
                }
            }
            return null;
        }

        static void Send(Socket client, JsonNode message)
        {
            client.Send(Encoding.ASCII.GetBytes("\u0002\n" + message.ToJsonString() + "\n\u0003\n"));
        }
    }
}
