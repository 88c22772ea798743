/*
 * Wraps a USB serial adapter through the UsbSerial driver library. Init takes the UsbManager from
 * the static context. ConnectSerial picks the first adapter with vendor id 1659, asks for USB
 * permission, opens port 0 at baudRate with 8 data bits, one stop bit and no parity, and raises
 * DTR and RTS. WriteToSerial connects on first use and writes, while Disconnect closes port and
 * connection. Failures are shown as toasts instead of thrown, and context must be set and Init
 * called before the other members.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Widget;
using Android.OS;
using System.Linq;
using Android;
using Android.Hardware.Usb;
using Hoho.Android.UsbSerial.Driver;

namespace SelsaRo
{
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the caller's array itself, not a copy.
        /// </summary>
        public byte[] data;

        public DataReceivedEventArgs(byte[] dataArr)
        {
            data = dataArr;
        }

    }

    public class SerialHelper
    {

        private const string ACTION_USB_PERMISSION = "com.NortaRen.Pay_Ing.USB_PERMISSION";

        internal UsbSerialPort port;
        private UsbManager usbManager;
        private UsbDeviceConnection usbConnection;
        private IUsbSerialDriver driver;
        private UsbDevice device;
        /// <summary>
        /// Shared by every instance; it must be set before Init and is also used for toasts and the
        /// permission intent.
        /// </summary>
        public static Context context;

        private string selectedDevice;
        /// <summary>
        /// Set only by ConnectSerial and Disconnect, so it does not follow the device being
        /// unplugged.
        /// </summary>
        public bool isConnected = false;
        /// <summary>
        /// Created with no looper argument, so it posts to the looper of the thread that
        /// constructed the object; that thread must have one.
        /// </summary>
        private Handler myHandler = new Handler();

        public int baudRate = 9600;

        public SerialHelper()
        {

        }
        public event EventHandler? OnDataReceived;
        public void Init()
        {
            usbManager = context.GetSystemService(Android.Content.Context.UsbService) as UsbManager;
             
        }

        public bool IsConnected()
        {
            return isConnected;
        }

        /// <summary>
        /// Lists the ProductName of each device the default probe table recognises, one entry per
        /// driver.
        /// </summary>
        public List<string> GetDeviceNames()
        {
            IList<IUsbSerialDriver> availableDrivers = FindAllDrivers(usbManager);
            List<string> portInfo = new List<string>(); 

            foreach (IUsbSerialDriver driver in availableDrivers)
             {
                 portInfo.Add(driver.Device.ProductName);
             }


            return portInfo;

        }
        public bool GetDevicePorts()
        {
            IList<IUsbSerialDriver> availableDrivers = FindAllDrivers(usbManager);
            List<string> portInfo = new List<string>();

            foreach (IUsbSerialDriver driver in availableDrivers)
            {
                foreach (UsbSerialPort p in driver.Ports)
                {
                    portInfo.Add(p.PortNumber.ToString());
                }

            }


            return true;

        }

        /// <summary>
        /// The default probe table only recognises the chip families it already lists.
        /// </summary>
        internal static IList<IUsbSerialDriver> FindAllDrivers(UsbManager usbManager)
        {
            ProbeTable probeTable = UsbSerialProber.DefaultProbeTable; 
            UsbSerialProber prober = new UsbSerialProber(probeTable);
            return prober.FindAllDrivers(usbManager);
        }

        /// <summary>
        /// Returns false, for example, when no matching driver is found, when OpenDevice gives
        /// null, or when setting DTR or RTS fails, in which case the connection is closed first.
        /// Toast prefixes 0 to 5 tell which step failed.
        /// </summary>
        public bool ConnectSerial()
        {
            try
            {
                IList<IUsbSerialDriver> availableDrivers = FindAllDrivers(usbManager);

                if (availableDrivers.Count <= 0)
                {
                    return false;
                }

                foreach (IUsbSerialDriver driver in availableDrivers)
                {

                    // Only the first driver with vendor id 1659 is kept; if none matches, driver
                    // keeps its earlier value; a null one ends the connect in the catch below.
                    if (driver.Device.VendorId == 1659)
                    {
                        this.driver = driver;
                        break;
                    }

                }
                device = driver.Device;
            }
            catch (Exception ex)
            {
                ShowToast("0" + ex.Message);
                return false;
            }

            try
            {

                PendingIntent permissionIntent = AndroidCompat.GetBroadcastPendingIntent(context, 0, new Intent(ACTION_USB_PERMISSION));
                // RequestPermission only asks and returns at once; OpenDevice follows without
                // waiting for the answer.
                usbManager.RequestPermission(device, permissionIntent);

            }
            catch (Exception ex)
            {
                ShowToast("1" + ex.Message);
            }


            usbConnection = usbManager.OpenDevice(device);
            if (usbConnection == null)
            {
                return false;
            }

            // Only the first port of the driver is used.
            port = driver.Ports[0];
            try
            {


                // An IOException here is only shown as a toast, and the method goes on to the DTR
                // step.
                port.Open(usbConnection);

                port.SetParameters(baudRate, 8, StopBits.One, Parity.None);
            }
            catch (Java.IO.IOException ex)
            {
                ShowToast("5" + ex.Message);
            }
            try
            {
                port.SetDTR(true);
                port.SetRTS(true);

                // Set before the purge, so a purge failure still counts as connected and returns
                // true.
                isConnected = true;
                
                try
                {
                    port.PurgeHwBuffers(true, true);
                }
                catch (Java.IO.IOException ex)
                {
                    ShowToast("2" + ex.Message);
                }

                return true;
            }
            catch (Java.IO.IOException ex)
            {
                ShowToast("3" + ex.Message);
            }
            catch (Exception ex)
            {
                ShowToast("4" + ex.Message);
            }

            usbConnection.Close();
            return false;
        }

        public void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            try
            {

                port.SetParameters(baudRate, dataBits, stopBits, parity);
            }
            catch (Java.IO.IOException ex)
            {
                ShowToast("SetParameters: " + ex.Message);
            }
        }

        /// <summary>
        /// Any failure, including a port that was never opened, is shown as a toast and returns
        /// false with isConnected unchanged.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                port.Close();
                usbConnection.Close();
                isConnected = false;
                return true;
            }
            catch (Java.IO.IOException ex)
            {
                ShowToast(ex.Message);
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Connects on demand; when that fails, nothing is written.
        /// </summary>
        public void WriteToSerial(byte[] data)
        {
            try
            {
                if ((isConnected == false) && !ConnectSerial())
                {
                    return;
                }
                // Waits up to 1000 ms; only Java IOExceptions are caught, so other exceptions
                // reach the caller.
                port.Write(data, 1000);

            }
            catch (Java.IO.IOException ex)
            {
                ShowToast(ex.Message);
            }
        }

        /// <summary>
        /// Passing true for length picks ToastLength.Long, otherwise Short; posting lets this be
        /// called from any thread.
        /// </summary>
        private void ShowToast(string Message, bool length = false)
        {
            if (length == true)
            {
                myHandler.Post(() =>
                {
                    Toast.MakeText(context, Message, ToastLength.Long).Show();
                });
            }
            else
            {
                myHandler.Post(() =>
                {
                    Toast.MakeText(context, Message, ToastLength.Short).Show();
                });
            }
        }

        /// <summary>
        /// Raises OnDataReceived with this object as sender; nothing happens when no handler is
        /// attached.
        /// </summary>
        protected virtual void RaiseDataReceived(DataReceivedEventArgs e)
        {
            OnDataReceived?.Invoke(this, e);
        }

       

    }
}
