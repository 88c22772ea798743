/*
 * Carries a status code and message, with result data as a JSON node and as tagged DataNodes.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelsaRo
{
    public class Response
    {
        public Response()
        {
            dataNodes = new List<DataNode>();
            // data starts null and dataNodes starts as an empty list.
            data = null;
        }

        public int status { get; set; }
        public string statusMessage { get; set; }
        public JsonNode data {  get; set; }
        public List<DataNode> dataNodes { get; set; }
    }
}
