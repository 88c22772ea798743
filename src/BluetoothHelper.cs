/*
 * Lists bonded Bluetooth devices and sends raw print bytes to one of them over an RFCOMM socket.
 * The device and socket are static and shared between calls. After each print a background thread
 * closes the socket about ten seconds later, and a new print first interrupts that thread so it
 * can reuse the open socket. Errors are reported as toasts posted through a handler, and Bluetooth
 * permission is checked against appContext, so appContext should be set before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Content.PM;

namespace SelsaRo
{
    public class BluetoothHelper
    {
        /// <summary>
        /// Created during static initialization, so toasts are posted to the looper of the thread
        /// that first touches this class.
        /// </summary>
        private static Handler myHandler = new Handler();
        /// <summary>
        /// Needed for the permission check and the toasts. While it is null, the permission check
        /// is skipped.
        /// </summary>
        public static Android.Content.Context appContext = null;

        /// <summary>
        /// Cached across prints. It is compared with the requested name and address to decide
        /// whether the current socket can be reused.
        /// </summary>
        private static BluetoothDevice btDevice;
        private static BluetoothSocket _socket;
        /// <summary>
        /// Service UUID passed when the RFCOMM socket is created.
        /// </summary>
        private static string UU_ID = "00001101-0000-1000-8000-00805F9B34FB";

        /// <summary>
        /// Throws only on SDK 31 and later when BLUETOOTH_CONNECT is not granted. The message
        /// reaches the caller's catch.
        /// </summary>
        private static void EnsureBluetoothPermission()
        {
            if ((int)Build.VERSION.SdkInt < 31 || appContext == null)
                return;

            if (appContext.CheckSelfPermission(Android.Manifest.Permission.BluetoothConnect) != Android.Content.PM.Permission.Granted)
                throw new Exception("Bluetooth permission is required. Open Pay-Ing and allow Bluetooth access.");
        }

        /// <summary>
        /// Returns entries as "Name_Address", the same format that ConnectAndPrint splits at the
        /// last underscore.
        /// </summary>
        public static List<string> GetPairedDevices()
        {
            EnsureBluetoothPermission();
            List<string> pairedDevices = new List<string>();
            BluetoothAdapter mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            if (mBluetoothAdapter == null)
            {
                throw new Exception("No Bluetooth adapter found!");
            }

            // Tries to switch Bluetooth on and waits a fixed two seconds before reading bonded
            // devices. Any failure becomes the "turn on" message.
            if (!mBluetoothAdapter.IsEnabled)
            {
                try
                {
                    mBluetoothAdapter.Enable();
                    System.Threading.Thread.Sleep(2000);
                }
                catch (Exception)
                {
                    throw new Exception("Please turn on Bluetooth on the device!");
                }
            }

            var itemsReq = mBluetoothAdapter.BondedDevices;
            foreach (var item in itemsReq)
            {
                pairedDevices.Add(item.Name + "_" + item.Address);
            }

            return pairedDevices;
        }

        /// <summary>
        /// Same checks as GetPairedDevices, but each device becomes a ConnectedPrinter whose
        /// printerData is "BT," followed by Name_Address. modelName holds the device class as text.
        /// </summary>
        public static List<ConnectedPrinter> GetPairedDevicesExt()
        {
            EnsureBluetoothPermission();
            List<ConnectedPrinter> pairedDevices = new List<ConnectedPrinter>();

            BluetoothAdapter mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            if (mBluetoothAdapter == null)
            {
                throw new Exception("No Bluetooth adapter found!");
            }

            if (!mBluetoothAdapter.IsEnabled)
            {
                try
                {
                    mBluetoothAdapter.Enable();
                    System.Threading.Thread.Sleep(2000);
                }
                catch (Exception)
                {
                    throw new Exception("Please turn on Bluetooth on the device!");
                }
            }

            var itemsReq = mBluetoothAdapter.BondedDevices;
            foreach (var item in itemsReq)
            {
                ConnectedPrinter printerItem = new ConnectedPrinter();
                printerItem.connectionType = ConnectionType.Bluetooth;
                printerItem.printerData = "BT," + item.Name + "_" + item.Address;
                printerItem.connectionDetail.bluetoothName = item.Name;
                printerItem.connectionDetail.macAddress = item.Address;
                printerItem.connectionDetail.modelName = item.BluetoothClass.DeviceClass.ToString();

                pairedDevices.Add(printerItem);
            }

            return pairedDevices;
        }

        /// <summary>
        /// Returns true once the bytes and a newline are written and the close timer is started.
        /// This confirms the write, not the printout.
        /// </summary>
        public static bool ConnectAndPrint(string printerData,Byte[] printData)
        {
            bool printStatus = false;
            try
            {
                EnsureBluetoothPermission();
                // The address contains no underscore, so the last one separates name from address:
                // "Desk_Printer_00:11:22:33:44:55" gives "Desk_Printer" and "00:11:22:33:44:55".
                // Input without an underscore makes Substring throw, and the outer catch then
                // returns false.
                string printerName = printerData.Substring(0, printerData.LastIndexOf('_'));
                string printerAddress = printerData.Substring(printerData.LastIndexOf('_') + 1);

                bool createConnection = false;

                try
                {
                    // Stops a pending delayed close and waits for it, so it cannot close the socket
                    // this print is about to reuse.
                    if (closeThread.IsAlive)
                    {
                        closeThread.Interrupt();
                        closeThread.Join();
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // A new connection is needed when no device is cached, when a different
                    // printer is requested, or when the socket is gone or disconnected.
                    if (btDevice == null)
                    {
                        createConnection = true;
                    }
                    else if(btDevice != null)
                    {
                        if (btDevice.Name != printerName || btDevice.Address != printerAddress)
                        {
                            createConnection = true;
                        }
                    }

                    // The delayed close sets the socket to null, and a failed connect leaves it
                    // unconnected; either forces a reconnect here.
                    if ((_socket == null) || !_socket.IsConnected)
                    {
                        createConnection = true;
                    }
                }
                catch (Exception)
                {
                }

                if (createConnection)
                {
                    BluetoothAdapter mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
                    // The device is looked up among bonded devices by exact name and address
                    // match.
                    btDevice = mBluetoothAdapter?.BondedDevices.Where(bd => bd?.Name == printerName && bd?.Address == printerAddress).FirstOrDefault();

                    if (mBluetoothAdapter == null)
                    {
                        DisplayToast("No bluetooth adapter found");
                        return false;
                    }

                    // Enable is requested without waiting, unlike in the listing methods.
                    if (!mBluetoothAdapter.IsEnabled)
                    {
                        mBluetoothAdapter.Enable();
                    }

                    if (btDevice == null)
                    {
                        DisplayToast("No Device Found");
                        return false;
                    }

                    // The previous socket is closed before a new one replaces it.
                    _socket?.Close();
                    _socket = btDevice.CreateRfcommSocketToServiceRecord(Java.Util.UUID.FromString(UU_ID));
                    _socket.Connect();
                }

                // The toast is the only effect here. Execution continues to the write below.
                if (!_socket.IsConnected)
                {
                    DisplayToast("Socket unable to connect");
                }

                Java.IO.BufferedReader pR = new Java.IO.BufferedReader(new Java.IO.InputStreamReader(_socket.InputStream));
                Java.IO.BufferedWriter pW = new Java.IO.BufferedWriter(new Java.IO.OutputStreamWriter(_socket.OutputStream));

                // The print bytes go straight to the socket stream. The buffered writer adds only
                // the trailing newline, which is flushed after a 50 ms pause.
                _socket.OutputStream.Write(printData, 0, printData.Length);

                pW.NewLine();

                Java.Lang.Thread.Sleep(50);
                pW.Flush();

                // Keeps the socket open for about ten seconds (1000 sleeps of 10 ms) so
                // back-to-back prints reuse it. An Interrupt during a sleep throws into the empty
                // catch, which leaves the socket open.
                closeThread = new Thread(() =>
                {
                    try
                    {
                        for (int cnt = 0; cnt < 1000; cnt++)
                            Thread.Sleep(10);

                        _socket.Close();
                        _socket = null;
                    }
                    catch (Exception)
                    {
                    }
                });

                closeThread.Start();

                printStatus = true;
            }
            catch(Exception ex)
            {
                DisplayToast("ConnectAndPrint: " + ex.Message);
            }

            return printStatus;
        }

        public void Close()
        {
            
        }

        /// <summary>
        /// Posting through the handler lets a caller on any thread show a toast on the handler's
        /// looper thread.
        /// </summary>
        private static void DisplayToast(string Message)
        {
            myHandler.Post(() => {
                //For Toast
                Android.Widget.Toast.MakeText(appContext, Message, Android.Widget.ToastLength.Short).Show();
            });
        }

        /// <summary>
        /// Starts null, so on the first print the IsAlive check throws and the surrounding empty
        /// catch absorbs it.
        /// </summary>
        private static Thread closeThread = null;
    }
}
