using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Peers;
using Xunit;

namespace SelsaRo.Tests
{
    public class IngTests : OnPhone
    {
        /// <summary>
        /// PORT sits unquoted so that replacing it gives a JSON number, and a test can append
        /// further properties after it.
        /// </summary>
        const string Sale = "{\"terminalIP\":\"127.0.0.1\",\"terminalPort\":PORT,\"transactionType\":\"00\",\"isLogActive\":true,"
            + "\"data\":[{\"tag\":\"9F02\",\"value\":\"000000001000\"},{\"tag\":\"5F2A\",\"value\":\"0978\"}]}";

        [Fact]
        public void SaleGoesThroughTheTerminalAndIsLogged()
        {
            Launch();
            using IngPeer terminal = new IngPeer(0);

            // Port 8099 is the Sybeno service.
            var response = Json(Http(8099, "/sale", Sale.Replace("PORT", terminal.Port.ToString())));

            Assert.Equal(0, response.GetProperty("status").GetInt32());
            Assert.Equal("APPROVED", response.GetProperty("statusMessage").GetString());
            Assert.Equal(new[] { "F01=9F02000000001000", "F02=5F2A0978", "RCP=SALE 9F02000000001000 5F2A0978" },
                response.GetProperty("dataNodes").EnumerateArray().Select(n => n.GetProperty("tag").GetString() + "=" + n.GetProperty("value").GetString()));
            // Single() makes the sale fail the test if it leaves more than one log file.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(DataDir, "nortaRen-log"), "Log *.txt").Single());
            Assert.Contains("\"transactionType\":\"00\"", log);
            // The hex is the ASCII of "00", a 0x1C separator and "9F02", so the request starts
            // with the transaction type followed by the first tag.
            Assert.Contains("TerminalRequest: 30 30 1C 39 46 30 32", log);
            // "990" is the three-byte receipt ack that TerminalProtocolRules also checks.
            Assert.Contains("PrintAck: 39 39 30", log);
            Assert.Contains("\"statusMessage\":\"APPROVED\"", log);
        }

        [Fact]
        public void RequestErrorsAreAnswered()
        {
            Launch();
            string closedPort = Sale.Replace("PORT", "9");

            // Nothing listens on loopback port 9, so a sale that gets past the request checks
            // fails on the connection (993). A missing origin or a foreign origin is answered 995
            // first.
            Assert.Equal(995, Json(Http(8099, "/sale", closedPort, origin: null)).GetProperty("status").GetInt32());
            Assert.Equal(995, Json(Http(8099, "/sale", closedPort, origin: "https://nortaren.com.example.org")).GetProperty("status").GetInt32());
            Assert.Equal(991, Json(Http(8099, "/sale", "")).GetProperty("status").GetInt32());
            var notJson = Json(Http(8099, "/sale", "sale please"));
            Assert.Equal(-1, notJson.GetProperty("status").GetInt32());
            // A body that is not JSON gives -1 and passes the parser's message through.
            Assert.Contains("'s' is an invalid start of a value", notJson.GetProperty("statusMessage").GetString());
            Assert.Equal(993, Json(Http(8099, "/sale", closedPort)).GetProperty("status").GetInt32());
        }

        [Fact]
        public void AnIdleClientDoesNotHoldUpTheNextOne()
        {
            int timeout = APIService.ClientReceiveTimeout;
            // The timeout is static and shared, so it is put back in finally. The idle client
            // sends only half a request line, so it is dropped only by this timeout.
            APIService.ClientReceiveTimeout = 300;
            try
            {
                Launch();
                using Socket idle = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                idle.Connect(IPAddress.Loopback, 8099);
                idle.Send(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n"));

                Assert.Equal("Sybeno", Json(Http(8099, "/")).GetProperty("service").GetString());
            }
            finally
            {
                APIService.ClientReceiveTimeout = timeout;
            }
        }

        /// <summary>
        /// A terminal that prints its receipt and then closes, or falls silent, still gets the sale
        /// answered, and soon.
        /// </summary>
        [Fact]
        public void ATerminalThatStopsAfterTheReceiptIsAnswered()
        {
            Launch();
            // The closing terminal has 30 s to wait and still has to be answered in under 10 s, so
            // the close itself must end the wait. The silent one relies on its 2 s wait.
            foreach (bool closes in new[] { true, false })
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                Task terminal = Terminal(listener, client =>
                {
                    client.Send(Encoding.ASCII.GetBytes("\u0006\u0011990\u001CRCPthank you"));
                    client.Receive(new byte[3]);
                    if (closes)
                    {
                        client.Shutdown(SocketShutdown.Send);
                    }
                });
                // Besides the port, this appends paymentWaitSeconds to the request.
                string sale = Sale.Replace("PORT", ((IPEndPoint)listener.LocalEndpoint).Port + ",\"paymentWaitSeconds\":" + (closes ? 30 : 2));
                var watch = System.Diagnostics.Stopwatch.StartNew();

                Assert.Equal(-1, Json(Http(8099, "/sale", sale)).GetProperty("status").GetInt32());
                Assert.True(watch.Elapsed.TotalSeconds < 10, (closes ? "closed" : "silent") + " terminal: answered after " + watch.Elapsed);
                terminal.Wait();
                listener.Stop();
            }
        }

        [Fact]
        public void OneTerminalInstanceServesSalesInTurn()
        {
            using IngPeer peer = new IngPeer(0);
            // The same instance serves both sales, and each answer must carry its own amount, so
            // nothing from the first sale may carry over.
            IngTerminal terminal = new IngTerminal();
            foreach (string amount in new[] { "000000001000", "000000002000" })
            {
                Request request = new Request { terminalIP = "127.0.0.1", terminalPort = peer.Port, transactionType = "00" };
                request.data.Add(new DataNode("9F02", amount));
                Response sale = terminal.ProcessRequest(request);

                Assert.Equal("APPROVED", sale.statusMessage);
                Assert.Equal("9F02" + amount, sale.dataNodes.Single(n => n.tag == "F01").value);
            }
        }

        /// <summary>
        /// Starts a terminal that plays the script after the request, then waits until the
        /// connection is closed.
        /// </summary>
        static Task Terminal(TcpListener listener, Action<Socket> script)
        {
            listener.Start();
            return Task.Run(() =>
            {
                using Socket client = listener.AcceptSocket();
                byte[] buffer = new byte[256];
                client.Receive(buffer);
                script(client);
                client.Receive(buffer);
            });
        }

        /// <summary>
        /// Runs one sale against a terminal that plays the script after the request.
        /// </summary>
        static Response Exchange(Action<Socket> script, int paymentWaitSeconds = 120)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            Task terminal = Terminal(listener, script);
            Request request = new Request { terminalIP = "127.0.0.1", terminalPort = ((IPEndPoint)listener.LocalEndpoint).Port, transactionType = "00", paymentWaitSeconds = paymentWaitSeconds };
            request.data.Add(new DataNode("9F02", "000000001000"));
            Response response = new IngTerminal().ProcessRequest(request);
            terminal.Wait();
            listener.Stop();
            return response;
        }

        [Fact]
        public void TerminalProtocolRules()
        {
            var sale = Exchange(client =>
            {
                client.Send(Encoding.ASCII.GetBytes("\u0006\u0011990\u001CRCPthank you"));
                byte[] ack = new byte[3];
                client.Receive(ack);
                Assert.Equal("990", Encoding.ASCII.GetString(ack));
                // As the expected nodes show, the second T01 is not kept, and the receipt text
                // comes last as RCP.
                client.Send(Encoding.ASCII.GetBytes("01\u001CT01first\u0006\u001CT01second\u0011\u001CT02x"));
            });
            Assert.Equal(1, sale.status);
            Assert.Equal("Partial Approved", sale.statusMessage);
            Assert.Equal(new[] { "T01=first", "T02=x", "RCP=thank you" }, sale.dataNodes.Select(n => n.tag + "=" + n.value));

            // A status with no known meaning is passed through with a null message.
            var unknown = Exchange(client => client.Send(Encoding.ASCII.GetBytes("\u001155\u001CT01x")));
            Assert.Equal(55, unknown.status);
            Assert.Null(unknown.statusMessage);

            // With a 2 s wait and no bytes sent, the answer is 994.
            var silent = Exchange(client => { }, paymentWaitSeconds: 2);
            Assert.Equal(994, silent.status);
            Assert.Equal("No response from terminal", silent.statusMessage);
        }
    }
}
