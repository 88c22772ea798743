using System.IO;
using System.Linq;
using Android.Host;
using Peers;
using Xunit;

namespace SelsaRo.Tests
{
    public class PrinterTests : OnPhone
    {
        [Fact]
        public void DiscoverListsPairedAndAttachedPrinters()
        {
            StartService(printers: true);
            // Port 9 has no listener, which is enough for discovery, since discovery never
            // connects.
            Devices.Set(new[] { "bluetooth BT_Printer 00:11:22:33:44:55 127.0.0.1:9", "usb Label_Printer /dev/bus/usb/001/002 1208 514 127.0.0.1:9" });

            string Discover(int which) => string.Join(" ", Json(Http(8100, "/discoverPrinters", "{\"PrintersToDiscover\":" + which + "}")).EnumerateArray()
                .Select(p => p.GetProperty("printerData").GetString() + "|" + p.GetProperty("connectionDetail").GetProperty("modelName").GetString()));

            // 100 lists Bluetooth only, 101 USB only, and 0 lists both in that order. printerData
            // is "kind,name_address".
            Assert.Equal("BT,BT_Printer_00:11:22:33:44:55|ImagingPrinter", Discover(100));
            Assert.Equal("USB,Label_Printer_/dev/bus/usb/001/002|Label_Printer", Discover(101));
            Assert.Equal(Discover(100) + " " + Discover(101), Discover(0));
            Assert.StartsWith("'x' is an invalid start of a value", Http(8100, "/discoverPrinters", "x"));
        }

        [Fact]
        public void PrintLabelReachesEachKindOfPrinter()
        {
            string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";
            string Print(string printer, int copies) => Http(8100, "/printLabel", "{\"printerData\":\"" + printer + "\",\"labelData\":\"LABEL;\",\"copies\":" + copies + ",\"isLogActive\":false}");
            string tcp = Path.Combine(DataDir, "tcp.txt"), usb = Path.Combine(DataDir, "usb.txt"), bt = Path.Combine(DataDir, "bt.txt");
            StartService(printers: true);
            // Nothing listens on 9100 yet, so a network print fails with -1.
            Assert.Equal("{\"statusCode\":-1}", Print("TCP,127.0.0.1", 1));
            using PrinterPeer network = new PrinterPeer(9100, tcp), usbPrinter = new PrinterPeer(0, usb), btPrinter = new PrinterPeer(0, bt);
            Devices.Set(new[] { "bluetooth BT_Printer 00:11:22:33:44:55 127.0.0.1:" + btPrinter.Port, "usb Label /dev/bus/usb/001/002 1208 514 127.0.0.1:" + usbPrinter.Port,
                "usb Dead /dev/bus/usb/001/004 1208 515 127.0.0.1:9" });

            Assert.Equal("{\"statusCode\":0}", Print("TCP,127.0.0.1", 2));
            Assert.True(WaitFor(() => Read(tcp) == "LABEL;LABEL;"));

            // The first print to a USB printer only gets permission granted and writes nothing.
            // The second print writes the copies.
            Assert.Equal("{\"statusCode\":0}", Print("USB,Label_/dev/bus/usb/001/002", 2));
            Assert.True(Showed("usb permission granted: Label"));
            Assert.Equal("", Read(usb));
            Print("USB,Label_/dev/bus/usb/001/002", 2);
            Assert.True(WaitFor(() => Read(usb) == "LABEL;LABEL;"));
            // A printer that takes nothing ends its print, and the port serves the next one.
            Print("USB,Dead_/dev/bus/usb/001/004", 1);
            Assert.True(Showed("usb permission granted: Dead"));
            Print("USB,Dead_/dev/bus/usb/001/004", 1);

            Assert.Equal("{\"statusCode\":0}", Print("BT,BT_Printer_00:11:22:33:44:55", 2));
            // Bluetooth copies each end with a newline, unlike TCP and USB.
            Assert.True(WaitFor(() => Read(bt) == "LABEL;\nLABEL;\n"));

            // An unknown printer kind gives -1.
            Assert.Equal("{\"statusCode\":-1}", Print("LPT,1", 1));
        }

        [Fact]
        public void ABluetoothPrinterThatWasOffIsReachedOnceItIsOn()
        {
            string bt = Path.Combine(DataDir, "bt.txt");
            string Print() => Http(8100, "/printLabel", "{\"printerData\":\"BT,BT_Other_66:77:88:99:AA:BB\",\"labelData\":\"LABEL;\",\"isLogActive\":false}");
            StartService(printers: true);
            Devices.Set(new[] { "bluetooth BT_Other 66:77:88:99:AA:BB 127.0.0.1:9" });
            // The failed attempt must not stick: once the device answers on a live port, the same
            // printerData prints.
            Assert.Equal("{\"statusCode\":-1}", Print());

            using PrinterPeer printer = new PrinterPeer(0, bt);
            Devices.Set(new[] { "bluetooth BT_Other 66:77:88:99:AA:BB 127.0.0.1:" + printer.Port });
            Assert.Equal("{\"statusCode\":0}", Print());
            Assert.True(WaitFor(() => File.Exists(bt) && File.ReadAllText(bt) == "LABEL;\n"));
        }

        [Fact]
        public void ALabelLargerThanOneSegmentReachesThePrinterWhole()
        {
            // 300000 bytes do not fit one write, so every part of the label has to be sent, not
            // just the first.
            string tcp = Path.Combine(DataDir, "tcp.txt"), label = "^XA" + new string('F', 300000) + "^XZ";
            StartService(printers: true);
            using PrinterPeer network = new PrinterPeer(9100, tcp);

            Assert.Equal("{\"statusCode\":0}", Http(8100, "/printLabel", "{\"printerData\":\"TCP,127.0.0.1\",\"labelData\":\"" + label + "\",\"isLogActive\":false}"));
            Assert.True(WaitFor(() => File.Exists(tcp) && File.ReadAllText(tcp) == label));
        }
    }
}
