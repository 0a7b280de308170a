/*
 * Newtonsoft.Json binding for a JSON-RPC request, mapping the method name, integer id, named
 * params dictionary and jsonrpc version fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorbeRex.Handlers
{
    public class JsonRpcRequest
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("params")]
        public Dictionary<string, object> Params { get; set; }
        
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; }
    }
}
