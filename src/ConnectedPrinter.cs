/*
 * Describes one printer: brand, connection kind, paper size, the connection string used to print,
 * and the address details.
 */
namespace SelsaRo
{
    public class ConnectedPrinter
    {
        public ConnectedPrinter()
        {
            connectionDetail = new ConnectionDetails();
            // Paper size defaults to 80, and connectionDetail is never null after construction.
            paperSize = 80;
        }

        public string brand { get; set; } = null;
        public string connectionType { get; set; } = null;
        public int paperSize { get; set; }
        public string printerData { get; set; } = null;
        public ConnectionDetails connectionDetail { get; set; } = null;
    }
}
