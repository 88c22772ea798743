using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.Host;
using SelsaRo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaRo.Tests
{
    /// <summary>
    /// Runs the app on the stand-in phone for one test, and stops its service afterwards, since the
    /// service's ports are fixed.
    /// </summary>
    public abstract class OnPhone : IDisposable
    {
        protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "selsaro-" + Guid.NewGuid().ToString("N"));

        protected void Install(params string[] devices)
        {
            Phone.Start(typeof(MainActivity).Assembly, DataDir);
            Devices.Set(devices);
        }

        /// <summary>
        /// Taps the app's icon (or boots the phone) and waits until the service answers.
        /// </summary>
        protected void Launch(bool boot = false, int sdk = 34)
        {
            Install();
            Android.OS.Build.VERSION.SdkInt = (Android.OS.BuildVersionCodes)sdk;
            if (boot)
            {
                Phone.Boot();
            }
            else
            {
                Phone.Launch();
            }
            Listening(8099);
        }

        /// <summary>
        /// Waits until the service has started and listens on each port.
        /// </summary>
        protected static void Listening(params int[] ports)
        {
            Assert.True(WaitFor(() => APIService.IsRunning && ports.All(p => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(l => l.Port == p))),
                "service did not start");
        }

        /// <summary>
        /// Restarts the service with the given features on, as a build with those switches would.
        /// </summary>
        protected void StartService(bool verifone = false, bool printers = false, bool scale = false)
        {
            Launch();
            StopService();
            PayIngFeatures.Configure(verifone: verifone, printers: printers, scale: scale);
            Phone.Run(() => Android.App.Application.Context.StartForegroundService(new Android.Content.Intent(Android.App.Application.Context, typeof(APIService))));
            Listening(new[] { 8099, verifone ? 8089 : 8099, printers ? 8100 : 8099, scale ? 8101 : 8099 });
        }

        protected static void StopService()
        {
            Phone.Run(() => APIService.binder?.GetService().StopService());
            Phone.Idle();
        }

        protected static bool WaitFor(Func<bool> condition, int millis = 8000)
        {
            return SpinWait.SpinUntil(() =>
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(20);
                return false;
            }, millis);
        }

        protected static bool Showed(string line, int millis = 8000)
        {
            return WaitFor(() => Phone.Lines.Contains(line), millis);
        }

        /// <summary>
        /// Sends one request to the service, with the Origin header that a POS page's browser sends
        /// unless origin is null.
        /// </summary>
        protected static string Http(int port, string path, string body = null, string origin = "https://pos.nortaren.com")
        {
            using HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            using HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:" + port + path);
            request.Headers.ConnectionClose = true;
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.ASCII);
                if (origin != null)
                {
                    request.Headers.Add("Origin", origin);
                }
            }
            return client.Send(request).Content.ReadAsStringAsync().Result;
        }

        protected static JsonElement Json(string text)
        {
            return JsonSerializer.Deserialize<JsonElement>(text);
        }

        public virtual void Dispose()
        {
            StopService();
            PayIngFeatures.ApplyBuildDefaults();
        }
    }
}
