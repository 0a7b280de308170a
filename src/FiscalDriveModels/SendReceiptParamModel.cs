/*
 * Internal request parameters pairing a device FactoryID with the Receipt to send.
 */
namespace NorbeRex.FiscalDriveModels
{
    class SendReceiptParamModel
    {
        public string FactoryID { get; set; }

        public Receipt Receipt { get; set; }
    }
}
