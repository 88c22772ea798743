using System;
using System.Net.Sockets;

namespace SelsaRo
{
    public class PrintHelper
    {
        /// <summary>
        /// With several copies the TCP and Bluetooth result is that of the last copy; USB always
        /// reports true.
        /// </summary>
        public static bool PrintReceipt(string printerType,string printerData, Byte[] data, int copies = 1)
        {
            bool printStatus = false;

            for (int cnt = 0; cnt < copies; cnt++)
            {
                // An unknown printer type prints nothing and returns false.
                if (printerType == ConnectionType.TCP)
                {
                    printStatus = SendToNetworkPrinter(printerData, data);
                }
                else if (printerType == ConnectionType.USB)
                {
                    USBPrinter.SendUSBPrint(data, printerData);
                    printStatus = true;
                }
                else if (printerType == ConnectionType.Bluetooth)
                {
                    printStatus = BluetoothHelper.ConnectAndPrint(printerData, data);
                }
            }

            return printStatus;
        }

        static bool SendToNetworkPrinter(string ipAddress, Byte[] data)
        {
            try
            {
                using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                client.SendTimeout = 1500;
                // Port 9100 is the usual raw printing port; a failed connect or send gives false.
                client.Connect(ipAddress, 9100);
                client.SendBufferSize = data.Length;
				client.Send(data);
				client.Shutdown(SocketShutdown.Both);
				client.Close();
				return true;
			}
            catch (Exception) { return false; }
        }
    }
}
