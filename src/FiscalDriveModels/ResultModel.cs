/*
 * A result-or-error pair like JsonRpcResponseModel but without an id, plus an FMVersion0400 flag
 * that defaults to false.
 */
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace NorbeRex.FiscalDriveModels
{
    public class ResultModel<T>
    {
        [JsonProperty("result")]
        public T Result { get; set; }

        [JsonProperty("error")]
        public JsonRpcResponseErrorModel Error { get; set; }

        public bool FMVersion0400 { get; set; } = false;
    }
}
