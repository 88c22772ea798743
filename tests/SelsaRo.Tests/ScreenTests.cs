using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Xunit;

namespace SelsaRo.Tests
{
    public class ScreenTests : OnPhone
    {
        [Fact]
        public void CloseLeavesTheServiceRunning()
        {
            Launch();
            Phone.Tap("CloseButton");

            Assert.True(Showed("== no screen =="));
            Assert.Equal("Sybeno", Json(Http(8099, "/")).GetProperty("service").GetString());

            Phone.Launch();
            // The count is 2 because the first launch's header is still in Lines.
            Assert.True(WaitFor(() => Phone.Lines.Count(l => l == "== MainActivity (Pay-Ing) ==") == 2));
            Assert.Equal("Sybeno", Json(Http(8099, "/")).GetProperty("service").GetString());
        }

        [Fact]
        public void TestOpensTheTestScreenAndBackReturns()
        {
            Launch();
            Phone.Tap("TestButton");
            // The test screen shows its own version text, unlike the main screen.
            Assert.True(Showed("  TextView versionText: \"2021-05-03-v0.1\""));

            Phone.Back();
            Assert.True(WaitFor(() => Phone.Lines.Count(l => l == "== MainActivity (Pay-Ing) ==") == 2));
        }

        [Fact]
        public void TestApiShowsTheAnswerOrTheError()
        {
            Launch();
            Phone.Tap("TestButton");
            Phone.Type("APIHostTextBox", "http://127.0.0.1:8099/");
            Phone.Tap("TestAPIButton");
            Assert.True(WaitFor(() => Phone.Lines.Any(l => l.StartsWith("  EditText ResponseTextBox: \"{\"status\":\"Sybeno is running"))));
            Assert.Contains(Phone.Lines, l => l.StartsWith("toast: {\"status\":\"Sybeno is running"));

            Phone.Type("APIHostTextBox", "");
            Phone.Tap("TestAPIButton");
            // An empty host shows the exception message in the response box.
            Assert.True(Showed("  EditText ResponseTextBox: \"Invalid URI: The URI is empty.\""));
        }

        [Fact]
        public void SalePostsTheRequestFromTheBoxesOnceAtATime()
        {
            TcpListener api = new TcpListener(IPAddress.Loopback, 0);
            api.Start();
            Task<string> body = Task.Run(() =>
            {
                using Socket client = api.AcceptSocket();
                string received = "";
                byte[] buffer = new byte[4096];
                // Reads until the headers end and the JSON body's closing brace has arrived.
                while (!received.Contains("\r\n\r\n") || !received.EndsWith("}"))
                {
                    received += Encoding.ASCII.GetString(buffer, 0, client.Receive(buffer));
                }
                // This is checked before answering, so the second tap lands while the first sale
                // is still open.
                Assert.True(Showed("toast: Operation running already"));
                string answer = "{\"status\":0}";
                client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n" + answer));
                return received.Substring(received.IndexOf("\r\n\r\n") + 4);
            });
            Launch();
            Phone.Tap("TestButton");
            Phone.Type("APIHostTextBox", "http://127.0.0.1:" + ((IPEndPoint)api.LocalEndpoint).Port + "/sale");
            Phone.Type("TerminalIPTextBox", "127.0.0.1");
            Phone.Type("TerminalPortTextBox", "5000");
            // Spaces after the comma, "\r\n" and the blank line must all be dropped, leaving
            // exactly two nodes.
            Phone.Type("TagDataTextBox", "9F02, 000000001000\r\n\n5F2A,0978");
            Phone.Tap("SaleButton");
            Phone.Tap("SaleButton");

            var request = Json(body.Result);
            Assert.Equal("127.0.0.1", request.GetProperty("terminalIP").GetString());
            Assert.Equal(5000, request.GetProperty("terminalPort").GetInt32());
            Assert.Equal("00", request.GetProperty("transactionType").GetString());
            Assert.Equal(new[] { "9F02=000000001000", "5F2A=0978" },
                request.GetProperty("data").EnumerateArray().Select(n => n.GetProperty("tag").GetString() + "=" + n.GetProperty("value").GetString()));
            Assert.True(Showed("  EditText ResponseTextBox: \"{\"status\":0}\""));
            api.Stop();
        }

        [Fact]
        public void OtherTestButtonsAndMenus()
        {
            Launch();
            Phone.Menu();
            Phone.Tap("TestButton");
            Phone.Type("TagDataTextBox", "9F02,1");
            Phone.Type("ResponseTextBox", "old");
            Phone.Tap("VoidButton");
            Phone.Tap("ClearTagButton");
            Phone.Tap("ClearResponseButton");
            Phone.Menu();

            Assert.True(Showed("toast: Not implemented"));
            // The menu is opened twice and shows no items both times.
            Assert.Equal(2, Phone.Lines.Count(l => l == "menu: (empty)"));
            // SkipWhile keeps only the lines after the typed text, so the empty box must come
            // after it.
            Assert.Contains("  EditText TagDataTextBox: \"\"", Phone.Lines.SkipWhile(l => !l.Contains("9F02,1")));
            Assert.Contains("  EditText ResponseTextBox: \"\"", Phone.Lines.SkipWhile(l => !l.Contains("\"old\"")));
        }

        [Fact]
        public void StartStopsAndRestartsTheService()
        {
            Launch();
            // The first tap on Start stops the running service, and the second starts it again and
            // closes the screen.
            Phone.Tap("StartButton");
            Assert.True(WaitFor(() => !APIService.IsRunning));
            Assert.Throws<System.Net.Http.HttpRequestException>(() => Http(8099, "/"));

            Phone.Tap("StartButton");
            Assert.True(Showed("== no screen =="));
            // This waits until the port accepts again before the health request.
            Listening(8099);
            Assert.Equal("Sybeno", Json(Http(8099, "/")).GetProperty("service").GetString());

            // Stopped and started again while a client is connected, the stopped service's listener
            // thread ends once that client is served, rather than spin on its closed socket.
            using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                client.Connect(IPAddress.Loopback, 8099);
                StopService();
                Launch();
            }
            // A thread spinning on a closed socket would use far more than 500 ms of CPU in these
            // 2 s.
            TimeSpan busy = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(2000);
            Assert.True(Process.GetCurrentProcess().TotalProcessorTime - busy < TimeSpan.FromMilliseconds(500));
        }

        [Fact]
        public void ScalePickerReturnsThePickedRow()
        {
            StartService(scale: true);
            Devices.Set(new[] { "usb Scale-1 /dev/bus/usb/001/002 1659 8963 127.0.0.1:9", "usb Printer /dev/bus/usb/001/003 1208 514 127.0.0.1:9" });
            Phone.Launch();
            Phone.Idle();
            Phone.Tap("SelectScaleButton");
            // Only the scale device has to be offered as row 0.
            Assert.True(Showed("  row 0: \"Scale-1\""));
            Phone.Pick(0);
            Assert.True(Showed("result to MainActivity: Ok deviceCat=serial, deviceType=scale, selectedDevice=Scale-1"));

            Phone.Tap("SelectScaleButton");
            Phone.Idle();
            // Leaving with Home cancels the picker, which returns Canceled with no data.
            Phone.Home();
            Assert.True(Showed("result to MainActivity: Canceled "));
        }
    }
}
