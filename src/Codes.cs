/*
 * Maps two-digit terminal result codes to readable status text.
 */
using System.Collections.Generic;

namespace SelsaRo
{
    public class Codes
    {
        /// <summary>
        /// Filled once by the static constructor. Looking up a missing key with the indexer throws
        /// KeyNotFoundException, while TryGetValue returns false.
        /// </summary>
        public static Dictionary<string, string> ResponseCodes;

        static Codes()
        {
            ResponseCodes = new Dictionary<string, string>();
            ResponseCodes.Add("00", "APPROVED");
            ResponseCodes.Add("01", "Partial Approved");
            ResponseCodes.Add("10", "Declined by acquirer");
            ResponseCodes.Add("11", "Communication Error");
            ResponseCodes.Add("12", "Cancelled by User");
            ResponseCodes.Add("13", "Timed out on User Input");
            ResponseCodes.Add("14", "Transaction Not Completed");
            ResponseCodes.Add("15", "Batch Empty");
            ResponseCodes.Add("16", "Declined by Merchant");
            ResponseCodes.Add("17", "Record Not Found");
            ResponseCodes.Add("18", "Transaction Already Voided");
            ResponseCodes.Add("30", "Invalid ECR Parameter");
            ResponseCodes.Add("31", "Battery low");
        }
    }
}
