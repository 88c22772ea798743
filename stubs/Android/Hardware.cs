// Stand-in for the phone's Bluetooth and USB hardware (Android.Bluetooth, Android.Hardware.Usb) and for
// the UsbSerial library (Hoho.Android.UsbSerial.Driver), with only the members that src/ calls. The
// devices come from the devices file (see Hardware); what the app writes to a device goes to a TCP
// connection to the device's HOST:PORT, and what the peer there sends back is what the app reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Android.Bluetooth;
using Android.Hardware.Usb;
using Android.Host;

namespace Android.Host
{
    /// <summary>
    /// The phone's stand-in devices, one a line: "bluetooth NAME ADDRESS HOST:PORT" or
    /// "usb PRODUCTNAME DEVICENAME VENDORID PRODUCTID HOST:PORT"; "#" starts a comment.
    /// </summary>
    public static class Devices
    {
        internal static readonly List<BluetoothDevice> Bluetooth = new List<BluetoothDevice>();
        internal static readonly UsbManager Usb = new UsbManager();

        public static void Load(string path)
        {
            Set(File.ReadAllLines(path));
        }

        public static void Set(IEnumerable<string> lines)
        {
            Bluetooth.Clear();
            foreach (UsbDevice old in Usb.Devices.Values)
            {
                old.CloseLink();
            }
            Usb.Devices.Clear();
            BluetoothAdapter.Reset();
            foreach (string raw in lines)
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "bluetooth" && f.Length == 4)
                {
                    Bluetooth.Add(new BluetoothDevice(f[1], f[2], f[3]));
                }
                else if (f[0] == "usb" && f.Length == 6)
                {
                    Usb.Devices[f[2]] = new UsbDevice(f[1], f[2], int.Parse(f[3]), int.Parse(f[4]), f[5]);
                }
                else
                {
                    throw new FormatException("devices file: cannot read \"" + raw + "\"");
                }
            }
        }

        /// <summary>
        /// Opens the TCP connection that stands for a device's cable or radio link.
        /// </summary>
        internal static NetworkStream Connect(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            try
            {
                TcpClient client = new TcpClient();
                client.Connect(endpoint.Substring(0, colon), int.Parse(endpoint.Substring(colon + 1)));
                client.NoDelay = true;
                return client.GetStream();
            }
            catch (SocketException ex)
            {
                throw new Java.IO.IOException("device at " + endpoint + " does not answer: " + ex.Message);
            }
        }
    }
}

namespace Android.Bluetooth
{
    public enum DeviceClass
    {
        ImagingPrinter = 0x680,
    }

    public sealed class BluetoothClass : Java.Lang.Object
    {
        /// <summary>
        /// Every device reports itself as an imaging printer in this stub, whereas Android reports
        /// the class the remote device advertises.
        /// </summary>
        public DeviceClass DeviceClass => DeviceClass.ImagingPrinter;
    }

    /// <summary>
    /// The phone has an adapter when the devices file lists a Bluetooth device; every listed device is
    /// paired, and all of them are printers.
    /// </summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        static BluetoothAdapter adapter;

        public static BluetoothAdapter DefaultAdapter => Devices.Bluetooth.Count == 0 ? null : adapter ??= new BluetoothAdapter();

        internal static void Reset()
        {
            adapter = null;
        }

        public bool IsEnabled { get; private set; } = true;

        /// <summary>
        /// In this stub the adapter is enabled at once and the call always gives true, whereas on
        /// Android the radio turns on asynchronously.
        /// </summary>
        public bool Enable()
        {
            IsEnabled = true;
            return true;
        }

        public ICollection<BluetoothDevice> BondedDevices => Devices.Bluetooth.ToList();
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal readonly string Endpoint;

        internal BluetoothDevice(string name, string address, string endpoint)
        {
            Name = name;
            Address = address;
            Endpoint = endpoint;
        }

        public string Name { get; }

        public string Address { get; }

        public BluetoothClass BluetoothClass { get; } = new BluetoothClass();

        /// <summary>
        /// The uuid is ignored in this stub; Android uses it to look up the RFCOMM channel on the
        /// remote device.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid)
        {
            return new BluetoothSocket(this);
        }
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice device;
        NetworkStream stream;

        internal BluetoothSocket(BluetoothDevice device)
        {
            this.device = device;
        }

        public void Connect()
        {
            stream = Devices.Connect(device.Endpoint);
        }

        public bool IsConnected => stream != null;

        public Stream InputStream => stream ?? throw new Java.IO.IOException("socket not connected");

        public Stream OutputStream => stream ?? throw new Java.IO.IOException("socket not connected");

        public void Close()
        {
            stream?.Dispose();
            stream = null;
        }
    }
}

namespace Android.Hardware.Usb
{
    public enum UsbAddressing
    {
        Out = 0,
        In = 0x80,
    }

    public sealed class UsbEndpoint : Java.Lang.Object
    {
        internal UsbEndpoint(UsbAddressing direction)
        {
            Direction = direction;
        }

        public UsbAddressing Direction { get; }
    }

    /// <summary>
    /// Every stand-in device has one interface with an OUT and an IN bulk endpoint.
    /// </summary>
    public sealed class UsbInterface : Java.Lang.Object
    {
        readonly UsbEndpoint[] endpoints = { new UsbEndpoint(UsbAddressing.Out), new UsbEndpoint(UsbAddressing.In) };

        public int EndpointCount => endpoints.Length;

        public UsbEndpoint GetEndpoint(int index)
        {
            return endpoints[index];
        }
    }

    public sealed class UsbDevice : Java.Lang.Object
    {
        readonly UsbInterface usbInterface = new UsbInterface();
        internal readonly string Endpoint;
        internal bool Permitted;
        NetworkStream link;

        internal UsbDevice(string productName, string deviceName, int vendorId, int productId, string endpoint)
        {
            ProductName = productName;
            DeviceName = deviceName;
            VendorId = vendorId;
            ProductId = productId;
            Endpoint = endpoint;
        }

        public string ProductName { get; }

        public string DeviceName { get; }

        public int VendorId { get; }

        public int ProductId { get; }

        public int InterfaceCount => 1;

        /// <summary>
        /// The one cable to the device, shared by every connection to it.
        /// </summary>
        internal NetworkStream Link
        {
            get
            {
                lock (this)
                {
                    return link ??= Devices.Connect(Endpoint);
                }
            }
        }

        internal void CloseLink()
        {
            lock (this)
            {
                link?.Dispose();
                link = null;
            }
        }

        public UsbInterface GetInterface(int index)
        {
            return index == 0 ? usbInterface : throw new IndexOutOfRangeException();
        }
    }

    /// <summary>
    /// The link to the device opens on first use, so an unused connection costs nothing.
    /// </summary>
    public sealed class UsbDeviceConnection : Java.Lang.Object
    {
        readonly UsbDevice device;

        internal UsbDeviceConnection(UsbDevice device)
        {
            this.device = device;
        }

        internal NetworkStream Stream => device.Link;

        /// <summary>
        /// This always succeeds and ignores force, whereas Android gives false when the interface
        /// cannot be claimed.
        /// </summary>
        public bool ClaimInterface(UsbInterface usbInterface, bool force)
        {
            return true;
        }

        public bool ReleaseInterface(UsbInterface usbInterface)
        {
            return true;
        }

        /// <summary>
        /// Gives the bytes moved, or -1 when the transfer fails, as Android does.
        /// </summary>
        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int offset, int length, int timeout)
        {
            try
            {
                Stream.Socket.SendTimeout = timeout;
                Stream.Socket.ReceiveTimeout = timeout;
                if (endpoint.Direction == UsbAddressing.Out)
                {
                    Stream.Write(buffer, offset, length);
                    return length;
                }
                return Stream.Read(buffer, offset, length);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void Close()
        {
            // In this stub, closing one connection closes the device's shared link, which also
            // ends the streams of every other connection and serial port on that device; on
            // Android, close releases only this connection.
            device.CloseLink();
        }
    }

    public sealed class UsbManager : Java.Lang.Object
    {
        internal readonly Dictionary<string, UsbDevice> Devices = new Dictionary<string, UsbDevice>();

        public IDictionary<string, UsbDevice> DeviceList => new Dictionary<string, UsbDevice>(Devices);

        public bool HasPermission(UsbDevice device)
        {
            return (device ?? throw new NullReferenceException("device is null")).Permitted;
        }

        /// <summary>
        /// The person allows the request a moment later, on the main thread.
        /// </summary>
        public void RequestPermission(UsbDevice device, Android.App.PendingIntent pi)
        {
            if (device == null)
            {
                throw new NullReferenceException("device is null");
            }
            // In this stub no dialog appears and permission is granted automatically after 200 ms;
            // the PendingIntent is never sent, unlike on Android, which delivers the result
            // through it.
            Phone.PostDelayed(() =>
            {
                if (!device.Permitted)
                {
                    device.Permitted = true;
                    Phone.Show("usb permission granted: " + device.ProductName);
                }
            }, 200);
        }

        public UsbDeviceConnection OpenDevice(UsbDevice device)
        {
            return device.Permitted ? new UsbDeviceConnection(device) : null;
        }
    }
}

namespace Hoho.Android.UsbSerial.Driver
{
    using global::Android.Hardware.Usb;

    public enum StopBits
    {
        One = 1,
    }

    public enum Parity
    {
        None = 0,
        Odd = 1,
    }

    public interface IUsbSerialDriver
    {
        UsbDevice Device { get; }

        IList<UsbSerialPort> Ports { get; }
    }

    /// <summary>
    /// The vendor ids whose chips the prober can drive.
    /// </summary>
    public sealed class ProbeTable
    {
        internal readonly HashSet<int> Vendors = new HashSet<int>();
    }

    public sealed class UsbSerialProber
    {
        readonly ProbeTable table;

        public UsbSerialProber(ProbeTable table)
        {
            this.table = table;
        }

        /// <summary>
        /// Knows the Prolific vendor id 1659 (0x067B).
        /// </summary>
        public static ProbeTable DefaultProbeTable
        {
            get
            {
                ProbeTable table = new ProbeTable();
                // The default table in this stub holds only this vendor, whereas the library's
                // default table lists several chip families.
                table.Vendors.Add(1659);
                return table;
            }
        }

        public IList<IUsbSerialDriver> FindAllDrivers(UsbManager usbManager)
        {
            // This stub matches on vendor id alone; the library's probe table matches vendor and
            // product id together.
            return usbManager.DeviceList.Values.Where(d => table.Vendors.Contains(d.VendorId))
                .Select(d => (IUsbSerialDriver)new SerialDriver(d)).ToList();
        }

        sealed class SerialDriver : IUsbSerialDriver
        {
            public SerialDriver(UsbDevice device)
            {
                Device = device;
                Ports = new List<UsbSerialPort> { new UsbSerialPort(device, 0) };
            }

            public UsbDevice Device { get; }

            public IList<UsbSerialPort> Ports { get; }
        }
    }

    /// <summary>
    /// A serial port over the device's connection; line settings are kept, and the bytes travel
    /// unchanged.
    /// </summary>
    public class UsbSerialPort
    {
        NetworkStream stream;

        internal UsbSerialPort(UsbDevice device, int portNumber)
        {
            Device = device;
            PortNumber = portNumber;
        }

        public UsbDevice Device { get; }

        public int PortNumber { get; }

        public void Open(UsbDeviceConnection connection)
        {
            if (stream != null)
            {
                throw new Java.IO.IOException("Already open");
            }
            stream = connection.Stream;
        }

        NetworkStream Opened => stream ?? throw new Java.IO.IOException("Port not open");

        public void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            // The line settings are only checked for an open port and then dropped in this stub;
            // the library sends them to the chip as control requests. The same holds for SetDTR
            // and SetRTS.
            _ = Opened;
        }

        public void SetDTR(bool value)
        {
            _ = Opened;
        }

        public void SetRTS(bool value)
        {
            _ = Opened;
        }

        /// <summary>
        /// Drops what has arrived and not been read yet.
        /// </summary>
        public bool PurgeHwBuffers(bool purgeReadBuffers, bool purgeWriteBuffers)
        {
            byte[] drop = new byte[1024];
            // purgeWriteBuffers is ignored in this stub, and the read purge only drains bytes
            // already received from the peer.
            while (purgeReadBuffers && Opened.DataAvailable)
            {
                Opened.Read(drop, 0, drop.Length);
            }
            return true;
        }

        /// <summary>
        /// Gives the bytes read, 0 when none came within the timeout; a closed link throws.
        /// </summary>
        public int Read(byte[] dest, int timeoutMillis)
        {
            NetworkStream s = Opened;
            try
            {
                if (!s.Socket.Poll(timeoutMillis * 1000, SelectMode.SelectRead))
                {
                    return 0;
                }
                int count = s.Read(dest, 0, dest.Length);
                if (count == 0)
                {
                    throw new Java.IO.IOException("Device disconnected");
                }
                return count;
            }
            catch (Exception ex) when (!(ex is Java.IO.IOException))
            {
                throw new Java.IO.IOException(ex.Message);
            }
        }

        public int Write(byte[] src, int timeoutMillis)
        {
            NetworkStream s = Opened;
            s.Socket.SendTimeout = timeoutMillis;
            s.Write(src, 0, src.Length);
            return src.Length;
        }

        public void Close()
        {
            _ = Opened;
            stream = null;
            Device.CloseLink();
        }
    }
}
