using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Peers;
using Xunit;

namespace SelsaRo.Tests
{
    public class VerifoneTests : OnPhone
    {
        [Fact]
        public void SaleGoesThroughTheVerifoneTerminal()
        {
            StartService(verifone: true);
            using VerifonePeer terminal = new VerifonePeer(0);

            // Port 8089 is the Verifone service.
            Assert.Equal("Verifone", Json(Http(8089, "/")).GetProperty("service").GetString());
            var response = Json(Http(8089, "/", "{\"terminalIP\":\"127.0.0.1\",\"terminalPort\":" + terminal.Port
                + ",\"transactionType\":\"Sale\",\"baseAmount\":12.5,\"taxAmount\":1,\"clerkId\":\"7\"}"));

            Assert.Equal(0, response.GetProperty("status").GetInt32());
            Assert.Equal("APPROVED", response.GetProperty("statusMessage").GetString());
            Assert.Equal("Sale", response.GetProperty("data").GetProperty("action").GetString());
            // 12.5 base plus 1 tax gives the total "13.50", written with two decimals.
            Assert.Equal("13.50", response.GetProperty("data").GetProperty("data").GetProperty("totalAmount").GetString());
        }

        [Fact]
        public void VerifoneErrorsAreAnswered()
        {
            StartService(verifone: true);

            // No origin gives 995, an empty body 991, and port 9, where nothing listens, 993.
            Assert.Equal(995, Json(Http(8089, "/", "{}", origin: null)).GetProperty("status").GetInt32());
            Assert.Equal(991, Json(Http(8089, "/", "")).GetProperty("status").GetInt32());
            Assert.Equal(993, Json(Http(8089, "/", "{\"terminalIP\":\"127.0.0.1\",\"terminalPort\":9,\"transactionType\":\"Void\"}")).GetProperty("status").GetInt32());
        }

        [Fact]
        public void BuildDefaultsComeFromTheBuildSwitches()
        {
            // Every switch is first set opposite to the build value, so ApplyBuildDefaults has to
            // restore all four.
            PayIngFeatures.Configure(sybeno: !PayIngFeaturesBuild.Sybeno, verifone: !PayIngFeaturesBuild.Verifone, printers: !PayIngFeaturesBuild.Printers, scale: !PayIngFeaturesBuild.Scale);
            PayIngFeatures.ApplyBuildDefaults();

            Assert.Equal(new[] { PayIngFeaturesBuild.Sybeno, PayIngFeaturesBuild.Verifone, PayIngFeaturesBuild.Printers, PayIngFeaturesBuild.Scale },
                new[] { PayIngFeatures.EnableSybeno, PayIngFeatures.EnableVerifone, PayIngFeatures.EnablePrinters, PayIngFeatures.EnableScale });
        }

        /// <summary>
        /// A frame is 0x02, "\n", the JSON, "\n", 0x03, "\n". The responseCode "10" becomes status
        /// 10.
        /// </summary>
        const string Declined = "\u0002\n{\"message\":\"MSG\",\"data\":{\"data\":{\"host\":{\"responseCode\":\"10\",\"responseText\":\"DECLINED\"}}}}\n\u0003\n";

        /// <summary>
        /// Sends the request through VeriTerminal to a terminal that keeps the frame it got and
        /// answers ACK, then after replyDelay milliseconds the reply (null: it closes instead), and
        /// checks that the terminal's connection is closed at the end.
        /// </summary>
        static (string Frame, Response Response) Exchange(Request request, VeriTerminal veriTerminal = null, string reply = Declined, int replyDelay = 0)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> terminal = Task.Run(() =>
            {
                using Socket client = listener.AcceptSocket();
                List<byte> frame = new List<byte>();
                byte[] one = new byte[1];
                do
                {
                    client.Receive(one);
                    frame.Add(one[0]);
                }
                while (frame.Count < 3 || frame[^2] != 0x03);
                // The ACK always comes before any reply, including when the terminal then closes
                // without one.
                client.Send(Encoding.ASCII.GetBytes("\u0002\n{\"message\":\"ACK\"}\n\u0003\n"));
                if (reply != null)
                {
                    Thread.Sleep(replyDelay);
                    client.Send(Encoding.ASCII.GetBytes(reply));
                    // This Receive returns once the tested code closes the connection or sends a
                    // byte.
                    client.Receive(one);
                }
                return Encoding.ASCII.GetString(frame.ToArray());
            });
            request.terminalIP = "127.0.0.1";
            request.terminalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Response response;
            try
            {
                response = (veriTerminal ?? new VeriTerminal()).ProcessRequest(request);
            }
            finally
            {
                listener.Stop();
                // Five seconds after the exchange, the terminal task must have ended, or the
                // connection was left open.
                Assert.True(terminal.Wait(5000), "the terminal's connection was left open");
            }
            return (terminal.Result, response);
        }

        [Fact]
        public void RequestFramesOfTheFourActions()
        {
            var sale = Exchange(new Request { transactionType = "Sale", baseAmount = 5, tipAmount = 0.5, taxAmount = 1.25, clerkId = "7", requestId = "r1" });
            Assert.StartsWith("\u0002\n", sale.Frame);
            Assert.EndsWith("\n\u0003\n", sale.Frame);
            JsonNode message = JsonNode.Parse(sale.Frame.Trim('\u0002', '\u0003', '\n'));
            Assert.Equal("MSG", (string)message["message"]);
            // Amounts go as strings with two decimals (5 gives "5.00", 0.5 gives "0.50").
            // otherAmount "0" and cashBackAmount "00.00" are sent fixed.
            Assert.Equal("{\"action\":\"Sale\",\"EcrId\":\"com.nortaren\",\"requestId\":\"r1\",\"data\":{\"clerk\":{\"id\":\"7\"},"
                + "\"data\":{\"baseAmount\":\"5.00\",\"tipAmount\":\"0.50\",\"taxAmount\":\"1.25\",\"otherAmount\":\"0\",\"cashBackAmount\":\"00.00\"}}}",
                message["data"].ToJsonString());
            Assert.Equal(10, sale.Response.status);
            Assert.Equal("DECLINED", sale.Response.statusMessage);

            // Without a clerkId, Void and Refund send clerk id "1", while Reversal sends no clerk.
            Assert.Contains("\"data\":{\"clerk\":{\"id\":\"1\"},\"data\":{\"tranNo\":\"42\"}}", Exchange(new Request { transactionType = "Void", tranNo = "42" }).Frame);
            Assert.Contains("\"data\":{\"data\":{\"tranNo\":\"42\",\"authorizedAmount\":\"3.00\"}}", Exchange(new Request { transactionType = "Reversal", tranNo = "42", authorizedAmount = 3 }).Frame);
            Assert.Contains("\"data\":{\"clerk\":{\"id\":\"1\"},\"data\":{\"totalAmount\":\"9.90\"}}", Exchange(new Request { transactionType = "Refund", totalAmount = 9.9 }).Frame);
        }

        [Fact]
        public void OneTerminalInstanceWaitsTheFullTimeOnEachRequest()
        {
            VeriTerminal veriTerminal = new VeriTerminal();
            for (int i = 0; i < 2; i++)
            {
                // The reply comes 1.5 s into a 2 s wait on the same instance both times, so the
                // second request must get the full wait again.
                Assert.Equal(10, Exchange(new Request { transactionType = "Sale", paymentWaitSeconds = 2 }, veriTerminal, replyDelay: 1500).Response.status);
            }
        }

        [Fact]
        public void TerminalFailuresEndTheExchange()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // With no reply, the closed connection must end the 5 s wait early with 994.
            Assert.Equal(994, Exchange(new Request { transactionType = "Sale", paymentWaitSeconds = 5 }, reply: null).Response.status);
            Assert.True(watch.Elapsed.TotalSeconds < 3, "answered after " + watch.Elapsed);

            Assert.Throws<NullReferenceException>(() => Exchange(new Request { transactionType = "Sale" }, reply: "\u0002\n{\"message\":\"MSG\",\"data\":{}}\n\u0003\n"));
        }
    }
}
