/*
 * Internal request parameters that pick the device by FactoryID alone.
 */
namespace NorbeRex.FiscalDriveModels
{
    class GetLastRegisteredReceiptParamModel
    {
        public string FactoryID { get; set; }
    }
}
