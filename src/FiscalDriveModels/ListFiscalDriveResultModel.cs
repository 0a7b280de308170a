/*
 * Reply carrying an array of FactoryID strings, one per drive.
 */
using Newtonsoft.Json;

namespace NorbeRex.FiscalDriveModels
{
    public class ListFiscalDriveResultModel
    {
        public string[] FactoryID { get; set; }
    }
}
