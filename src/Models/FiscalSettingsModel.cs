/*
 * Fiscal printing settings read from JSON: applet version, factory id, paper width, printer name
 * and whether receipts may go to Multibank.
 */
using NorbeRex.Helpers;
using System.Printing;

namespace NorbeRex.Models;

public class FiscalSettingsModel
{
    [Newtonsoft.Json.JsonProperty("appletVersion")]
    public int AppletVersion { get; set; }

    [Newtonsoft.Json.JsonProperty("factoryId")]
    public string FactoryId { get; set; } = string.Empty;
    
    [Newtonsoft.Json.JsonProperty("paperWidth")]
    public int PaperWidth { get; set; }

    [Newtonsoft.Json.JsonProperty("printerName")]
    public string PrinterName { get; set; } = string.Empty;
    
    [Newtonsoft.Json.JsonProperty("allowSendReceiptToMultibank")]
    public bool AllowSendReceiptToMultibank { get; set; }
}
