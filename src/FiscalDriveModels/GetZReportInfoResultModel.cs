/*
 * Holds one Z-report reply: sale and refund totals split into cash, card and VAT, receipt counts,
 * the first and last receipt sequences, open and close times as text, and terminal and applet
 * identifiers. Totals and counts are long, while Number stays int.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class GetZReportInfoResultModel
    {
        public string AppletVersion { get; set; }

        public long TotalRefundCount { get; set; }

        public long TotalSaleVAT { get; set; }

        public long TotalSaleCard { get; set; }

        public long Count { get; set; }

        public long TotalRefundCard { get; set; }

        public string FirstReceiptSeq { get; set; }

        public long TotalRefundCash { get; set; }

        public long TotalSaleCash { get; set; }

        public string OpenTime { get; set; }

        public int Number { get; set; }

        public string CloseTime { get; set; }

        public string LastReceiptSeq { get; set; }

        public long TotalRefundVAT { get; set; }

        public string TerminalID { get; set; }

        public long TotalSaleCount { get; set; }

        public string fiscalSn { get; set; }
    }
}
