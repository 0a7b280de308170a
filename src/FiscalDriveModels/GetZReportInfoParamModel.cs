/*
 * Request parameters that pick a device, and a Z-report by Number.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class GetZReportInfoParamModel
    {
        public string FactoryID { get; set; }

        public int Number { get; set; }
    }
}
