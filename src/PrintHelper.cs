using System;
using System.Net.Sockets;

namespace SelsaRo
{
    public class PrintHelper
    {
        /// <summary>
        /// With several copies the Bluetooth result is that of the last copy; TCP and USB always
        /// report true.
        /// </summary>
        public static bool PrintReceipt(string printerType,string printerData, Byte[] data, int copies = 1)
        {
            bool printStatus = false;

            for (int cnt = 0; cnt < copies; cnt++)
            {
                // An unknown printer type prints nothing and returns false.
                if (printerType == ConnectionType.TCP)
                {
                    SendToNetworkPrinter(printerData, data);
                    printStatus = true;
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

        static void SendToNetworkPrinter(string ipAddress, Byte[] data)
        {
            try
            {
                var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                client.SendTimeout = 1500;
                // Port 9100 is the usual raw printing port; errors are swallowed, so a failed send
                // is not reported.
                client.Connect(ipAddress, 9100);
                client.SendBufferSize = data.Length;
				client.Send(data);
				client.Shutdown(SocketShutdown.Both);
				client.Close();
			}
            catch (Exception) { }
        }
    }
}
