/*
 * Finds attached USB devices and sends raw print data to one of them by bulk transfer through
 * Android's UsbManager. Devices are named by the label ProductName_DeviceName, which GetUSBDevices
 * and GetUSBDevicesExt produce and SendUSBPrint matches against. All members are static, so
 * appContext and usbManager must be set before any call, and errors end as console lines or toasts
 * rather than exceptions.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Widget;
using Android.OS;
using Android.Hardware.Usb;
using Android;
using Android.Bluetooth;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SelsaRo
{
    public class USBPrinter
    {
        public const string ACTION_USB_PERMISSION = "com.NortaRen.Pay_Ing.USB_PERMISSION";
        /// <summary>
        /// Created during type initialisation with no looper argument, so it posts to the looper of
        /// the thread that first uses the class; that thread must have one.
        /// </summary>
        static Handler myHandler = new Handler();
        public static Context appContext;
        public static UsbManager usbManager;

        /// <summary>
        /// Returns the placeholder entry only when reading the list throws; with no devices
        /// attached it returns an empty array.
        /// </summary>
        public static string[] GetUSBDevices()
        {
            var result = new string[] { "--- Devices ---" };
            try
            {
                var deviceList = usbManager.DeviceList;
                List<string> deviceInfo = new List<string>();
                foreach (string key in deviceList.Keys)
                {
                    deviceInfo.Add(deviceList[key].ProductName + "_" + deviceList[key].DeviceName);
                }
                result = deviceInfo.ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }


        /// <summary>
        /// If reading a device throws, the printers gathered so far are returned; printerData
        /// carries the label prefixed with USB and a comma.
        /// </summary>
        public static List<ConnectedPrinter> GetUSBDevicesExt()
        {
            List<ConnectedPrinter> ret = new List<ConnectedPrinter>();
            try
            {
                var deviceList = usbManager.DeviceList;
                foreach (string key in deviceList.Keys)
                {
                    var device = deviceList[key];
                    ConnectedPrinter connectedPrinter = new ConnectedPrinter();
                    connectedPrinter.connectionType = ConnectionType.USB;
                    connectedPrinter.printerData = "USB," + deviceList[key].ProductName + "_" + deviceList[key].DeviceName;
                    connectedPrinter.connectionDetail.vendorID = deviceList[key].VendorId;
                    connectedPrinter.connectionDetail.productID = deviceList[key].ProductId;
                    connectedPrinter.connectionDetail.modelName = deviceList[key].ProductName;
                    ret.Add(connectedPrinter);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Without permission for the device, it only requests permission and returns, so nothing
        /// is printed until the user has granted it and the call is made again.
        /// </summary>
        public static void SendUSBPrint(byte[] printData, string selectedDevice)
        {
            try
            {
                var deviceList = usbManager.DeviceList;
                UsbDevice? usbDevice = null;
                foreach (string key in deviceList.Keys)
                {
                    var curDevice = deviceList[key];
                    // Matches the label built by GetUSBDevices; the first match wins.
                    if (curDevice.ProductName + "_" + curDevice.DeviceName == selectedDevice)
                    {
                        usbDevice = curDevice;
                        break;
                    }
                }

                if (!usbManager.HasPermission(usbDevice))
                {
                    try
                    {
                        PendingIntent mPermissionIntent = AndroidCompat.GetBroadcastPendingIntent(appContext.ApplicationContext, 0, new Intent(ACTION_USB_PERMISSION));
                        usbManager.RequestPermission(usbDevice, mPermissionIntent);
                    }
                    catch (Exception e)
                    {
                        DisplayToast("3: " + e.Message);
                    }
                    return;
                }
                var connection = usbManager.OpenDevice(usbDevice);

                for (int i = 0; i < usbDevice.InterfaceCount; i++)
                {
                    try
                    {
                        UsbInterface usbInterface = usbDevice.GetInterface(i);

                        // Passing true for force lets the interface be claimed even if another
                        // driver holds it.
                        connection.ClaimInterface(usbInterface, true);

                        for (int j = 0; j < usbInterface.EndpointCount; j++)
                        {
                            UsbEndpoint usbEndpoint = usbInterface.GetEndpoint(j);

                            // The whole of printData is sent to every OUT endpoint of every
                            // interface.
                            if (usbEndpoint.Direction == UsbAddressing.Out)
                            {
                                var bytesToSend = printData.Length;
                                var bytesSent = 0;
                                // Example: 20000 bytes go out as 8192, 8192 and 3616, each
                                // transfer waiting up to 3000 ms; a short transfer just moves the
                                // offset by the amount sent.
                                while (bytesSent < bytesToSend)
                                {
                                    var dataSize = 8192;
                                    if ((bytesToSend - bytesSent) < 8192)
                                    {
                                        dataSize = bytesToSend - bytesSent;
                                    }
                                    int bytesTransfered = connection.BulkTransfer(usbEndpoint, printData, bytesSent, dataSize, 3000);
                                    // A zero or failed transfer ends the print; retrying the same
                                    // chunk could go on for ever.
                                    if (bytesTransfered > 0)
                                    {
                                        bytesSent += bytesTransfered;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        connection.ReleaseInterface(usbInterface);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one interface is shown as a toast, and the loop moves on to
                        // the next interface.
                        DisplayToast("2: " + ex.Message);
                    }
                }
                connection?.Close();

            }
            catch (Exception ex)
            {
                DisplayToast("1: " + ex.Message);
                Console.WriteLine(ex.Message);

            }
        }


        /// <summary>
        /// Posts the toast through myHandler, so this can be called from any thread.
        /// </summary>
        private static void DisplayToast(string Message)
        {
            myHandler.Post(() =>
            {
                Toast.MakeText(appContext, Message, ToastLength.Short).Show();
            });
        }

    }
}
