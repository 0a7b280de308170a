/*
 * Wraps any parameter type T in a JSON-RPC 2.0 request envelope whose JSON names are fixed by
 * attributes.
 */
using Newtonsoft.Json;

namespace NorbeRex.FiscalDriveModels
{
    class JsonRpcRequestModel<T>
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("params")]
        public T Params { get; set; }

        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; } = "2.0";
    }
}
