/*
 * String tags for the printer connection kinds. "BT" is also the prefix of Bluetooth printerData.
 */
namespace SelsaRo
{
    public class ConnectionType
    {
        public static string All = "All";
        public static string Bluetooth = "BT";
        public static string USB = "USB";
        public static string TCP = "TCP";
    }
}
