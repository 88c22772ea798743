using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Host;
using Peers;
using Xunit;

namespace SelsaRo.Tests
{
    public class ScaleTests : OnPhone
    {
        string weight;

        /// <summary>
        /// Reads the scale through the service until it answers status 0 with the expected weight.
        /// </summary>
        bool Weighs(string expected)
        {
            return WaitFor(() =>
            {
                var answer = Json(Http(8101, "/readScale"));
                weight = answer.TryGetProperty("weight", out var w) ? w.GetString() : answer.GetProperty("statusMessage").GetString();
                return answer.GetProperty("status").GetInt32() == 0 && weight == expected;
            }, 20000);
        }

        /// <summary>
        /// Starts the service with the scale on, as a new process of the app meets a scale: no
        /// protocol known. A scale thread of the stopped service first sees it stop, as it does
        /// before a person's next tap.
        /// </summary>
        void StartScaleService()
        {
            Thread previous = (Thread)typeof(APIService).GetField("ScaleThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(WaitFor(() => previous == null || !previous.IsAlive), "the scale thread goes on");
            typeof(APIService).GetField("scaleType", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            StartService(scale: true);
        }

        [Fact]
        public void WeightIsReadThroughTheService()
        {
            StartScaleService();
            Assert.Equal("{\"status\":-1,\"statusMessage\":\"scale not connected\"}", Http(8101, "/readScale"));
            Assert.Equal(992, Json(Http(8101, "/", "x")).GetProperty("status").GetInt32());

            using ScalePeer scale = new ScalePeer(0, 1.235m);
            Devices.Set(new[] { "usb Scale-1 /dev/bus/usb/001/005 1659 8963 127.0.0.1:" + scale.Port });
            Assert.Equal("{\"status\":-1,\"statusMessage\":\"scale not connected\"}", Http(8101, "/readScale"));
            Assert.True(Weighs("1.235"), weight);

            Phone.Tap("StartButton");
            using ScalePeer other = new ScalePeer(0, 0.75m);
            Devices.Set(new[] { "usb Scale-1 /dev/bus/usb/001/005 1659 8963 127.0.0.1:" + other.Port });
            // A person's second tap comes a moment later: by then the stopped service's threads have seen it stop.
            Thread.Sleep(1000);
            Phone.Tap("StartButton");
            Listening(8101);
            Assert.True(Weighs("0.750"), weight);
        }

        /// <summary>
        /// A Data Logic 9x00 answers each "S11\r" with the weight in grams.
        /// </summary>
        sealed class DataLogicScale : Peer
        {
            public DataLogicScale() : base(0)
            {
            }

            protected override void Serve(Socket client)
            {
                string heard = "";
                byte[] buffer = new byte[64];
                int count;
                while ((count = client.Receive(buffer)) > 0)
                {
                    heard += Encoding.ASCII.GetString(buffer, 0, count);
                    for (; heard.Contains("S11\r"); heard = heard.Substring(heard.IndexOf("S11\r") + 4))
                    {
                        client.Send(Encoding.ASCII.GetBytes("S11,000002920\r"));
                    }
                }
            }
        }

        /// <summary>
        /// A scale whose frames ("ZAK", two zero bytes, "=" and the weight reversed) reach the app in
        /// two pieces.
        /// </summary>
        sealed class SplitFrameScale : Peer
        {
            public SplitFrameScale() : base(0)
            {
            }

            protected override void Serve(Socket client)
            {
                while (true)
                {
                    client.Send(Encoding.ASCII.GetBytes("ZAK\0\0=532"));
                    Thread.Sleep(40);
                    client.Send(Encoding.ASCII.GetBytes(".1000"));
                    Thread.Sleep(60);
                }
            }
        }

        /// <summary>
        /// A Star-MGT scale streams its frames once it has been sent its command after 0xA8.
        /// </summary>
        sealed class StarMgtScale : Peer
        {
            public StarMgtScale() : base(0)
            {
            }

            protected override void Serve(Socket client)
            {
                byte[] buffer = new byte[64];
                while (client.Receive(buffer) > 0 && buffer[0] != 0xA8)
                {
                }
                Thread.Sleep(50);
                byte[] frame = { 0xA8, 0xFF, 0x80, 0x20, 0x30, 0x30, 0x3A, 0x20, 0x20, 0x30, 0x31, 0x2E, 0x32, 0x33, 0x36, 0x20, 0x20, 0x20, 0x4B, 0x47, 0x0D, 0x0A, 0x8F };
                while (true)
                {
                    client.Send(frame);
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void WritingWithNoScaleAttachedWritesNothing()
        {
            Install();
            SerialHelper.context = Android.App.Application.Context;
            SerialHelper serial = new SerialHelper();
            serial.Init();

            serial.WriteToSerial(new byte[] { 0x53, 0x31, 0x31, 0x0D });
            Assert.False(serial.IsConnected());
        }

        [Fact]
        public void TheScaleThreadDetectsEachProtocol()
        {
            foreach (var (scale, expected) in new (Peer, string)[] { (new ScalePeer(0, 12.5m), "12.500"), (new DataLogicScale(), "2.920"), (new StarMgtScale(), "1.236"), (new SplitFrameScale(), "1.235") })
            {
                using (scale)
                {
                    StartScaleService();
                    Devices.Set(new[] { "usb Scale /dev/bus/usb/001/005 1659 8963 127.0.0.1:" + scale.Port });

                    Assert.True(Weighs(expected), scale.GetType().Name + ": " + weight);
                    Assert.Equal(expected, Json(Http(8101, "/readScale")).GetProperty("weight").GetString());
                    StopService();
                }
            }
        }
    }
}
