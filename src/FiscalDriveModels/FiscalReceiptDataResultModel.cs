/*
 * Extends the receipt reply with the receipt sequence, fiscal sign and QR code URL.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class FiscalReceiptDataResultModel : ReceiptDataResultModel
    {
        public string ReceiptSeq { get; set; }

        public string FiscalSign { get; set; }

        public string QRCodeURL { get; set; }
    }
}
