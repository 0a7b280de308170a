/*
 * Holds an order identifier paired with its fiscal QR-code URL.
 */
namespace NorbeRex.Helpers;

public class FiscalInfoModel
{
    public string OrderGuid { get; set; }
        
    public string FiscalUrl { get; set; }
}
