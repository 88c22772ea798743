/*
 * Carries a payment request: terminal address, transaction type, tagged data nodes, amounts, and
 * the identifiers of the client, request and clerk. DataNode pairs a tag with a value of any type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelsaRo
{
    public class Request
    {
        public Request()
        {
            terminalIP = "";
            transactionType = "";
            data = new List<DataNode>();
            // The wait defaults to 120 seconds.
            paymentWaitSeconds = 120;
            EcrId = "com.nortaren";
            // The id is the local time to the second in yyMMddHHmmss form, so it has 12 digits.
            // Two requests built in the same second get the same id.
            requestId = DateTime.Now.ToString("yyMMddHHmmss");
            clerkId = "1";
        }

        public string terminalIP { get; set; }
        /// <summary>
        /// Typed as Object so either a number or a string can be held.
        /// </summary>
        public Object terminalPort { get; set; }
        public bool isLogActive { get; set; }
        public string transactionType { get; set; }
        public int paymentWaitSeconds { get; set; }
        public List<DataNode> data { get; set; }
        public double baseAmount { get; set; }
        public double tipAmount { get; set; }
        public double taxAmount { get; set; }
        public string EcrId { get; set; }

        public string requestId { get; set; }
        public string clerkId { get; set; }

        public string tranNo { get; set; }
        public double authorizedAmount { get; set; }
        public double totalAmount { get; set; }
    }

    public class DataNode
    {
        public DataNode()
        {
            // Both fields start as empty strings.
            tag = "";
            value = "";
        }

        public DataNode(string _nodeID, Object _value)
        {
            tag = _nodeID;
            value = _value;
        }

        public string tag {  get; set; }

        public object value { get; set; }
    }
}
