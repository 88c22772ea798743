/*
 * Groups the possible printer addresses; each connection kind fills only the fields it uses.
 */
namespace SelsaRo
{
    public class ConnectionDetails
    {
        public int vendorID { get; set; } = 0;
        public int productID { get; set; } = 0;
        public string bluetoothName { get; set; } = null;
        public string macAddress { get; set; } = null;
        public string printerIP { get; set; } = null;
        public string modelName { get; set; } = null;
    }
}
