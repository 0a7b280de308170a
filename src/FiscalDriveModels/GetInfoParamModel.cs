/*
 * Request parameters that pick one device, by FactoryID, for the info query.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class GetInfoParamModel
    {
        public string FactoryID { get; set; }
    }
}
