/*
 * Models a JSON-RPC reply: a Result of type T, or an error object with a code, a message and data.
 * The raw message is deserialized into a private field, and each read of Message passes it through
 * FiscalDriveErrorMessages.Translate, so callers see the translated text rather than the stored
 * value.
 */
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace NorbeRex.FiscalDriveModels
{
    public class JsonRpcResponseErrorModel
    {
        [JsonProperty("message")]
        private string _message;

        [JsonProperty("code")]
        public int Code { get; set; }

        public string Message
        {
            get
            {
                return FiscalDriveErrorMessages.Translate(_message, null);
            }

            set
            {
                _message = value;
            }
        }

        [JsonProperty("data")]
        public object Data{ get; set; }
    }

    public class JsonRpcResponseModel<T>
    {
        [JsonProperty("result")]
        public T Result { get; set; }

        [JsonProperty("error")]
        public JsonRpcResponseErrorModel Error { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
