/*
 * Empty parameter object for listing devices, so it serializes as {}.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class ListFiscalDriveParamModel
    {
    }
}
