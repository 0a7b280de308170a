/*
 * Bundles the printer choice for JSON exchange: the selected printer and paper width, plus lists
 * of printers and widths. Both lists start empty rather than null, so callers can add to them
 * without checks.
 */
using NorbeRex.Printers;
using System.Collections.Generic;
using System.Drawing.Printing;
using Newtonsoft.Json;

namespace NorbeRex.Models
{
    public class PrintersInfo
    {
        [JsonProperty("selectedPrinter")]
        public string SelectedPrinter { get; set; }

        [JsonProperty("selectedPaperWidth")]
        public int SelectedPaperWidth { get; set; }

        [JsonProperty("printers")]
        public List<PrinterStatusInfo> Printers { get; set; } = new List<PrinterStatusInfo>();

        [JsonProperty("paperWidths")]
        public List<int> PaperWidths { get; set; } = new List<int>();
    }
}
