/*
 * Carries QR payment details for JSON, with keys that match the property names. The provider is an
 * int, so a non-numeric value fails to bind.
 */
using Newtonsoft.Json;

namespace NorbeRex.Models
{
    public class RahmatQRPayment
    {
        [JsonProperty("OrderId")]
        public string OrderId { get; set; }
        [JsonProperty("QRReceiptUUID")]
        public string QRReceiptUUID { get; set; }
        [JsonProperty("QRPaymentID")]
        public string QRPaymentID { get; set; }
        [JsonProperty("QRPaymentProvider")]
        public int QRPaymentProvider { get; set; }
        [JsonProperty("Phone")]
        public string Phone { get; set; }
    }
}
