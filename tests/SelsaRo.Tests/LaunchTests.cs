using System.Linq;
using Android.Host;
using Xunit;

namespace SelsaRo.Tests
{
    public class LaunchTests : OnPhone
    {
        [Fact]
        public void LaunchShowsTheMainScreenAndStartsTheService()
        {
            Launch();

            // The main screen prints each view as "  Type id: content".
            Assert.Contains("  TextView versionText: \"2026-05-25-v22\"", Phone.Lines);
            Assert.Contains("  ImageView lockStatus: image btn_red", Phone.Lines);
            Assert.Contains("notification: Pay-Ing Service / Running: Sybeno:8099", Phone.Lines);
            var health = Json(Http(8099, "/"));
            Assert.Equal("Sybeno", health.GetProperty("service").GetString());
            Assert.Equal(8099, health.GetProperty("port").GetInt32());
            Assert.Equal("Sybeno:8099", health.GetProperty("enabledFeatures").GetString());
        }

        [Fact]
        public void BeforeApi31NoPermissionIsAskedFor()
        {
            // At API level 30 no "permission" line may appear, yet the service still starts.
            Launch(sdk: 30);

            Assert.DoesNotContain(Phone.Lines, l => l.StartsWith("permission"));
            Assert.Contains("notification: Pay-Ing Service / Running: Sybeno:8099", Phone.Lines);
        }

        [Fact]
        public void BootStartsTheServiceWithoutAScreen()
        {
            Launch(boot: true);

            Assert.Contains("toast: NortaRen Pay-Ing Action Boot Completed!", Phone.Lines);
            // Lines starting "==" are screen headers, so none means no activity was shown.
            Assert.DoesNotContain(Phone.Lines, l => l.StartsWith("=="));
            Assert.StartsWith("Sybeno is running", Json(Http(8099, "/")).GetProperty("status").GetString());
        }
    }
}
