/*
 * Internal request parameters pairing a FactoryID with a RefundReceipt, sent under the name
 * Receipt.
 */
namespace NorbeRex.FiscalDriveModels
{
    class SendRefundReceiptParamModel
    {
        public string FactoryID { get; set; }

        public RefundReceipt Receipt { get; set; }
    }
}
