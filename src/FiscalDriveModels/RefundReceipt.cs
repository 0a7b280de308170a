/*
 * Refund receipt: all Receipt fields plus Operation, which defaults to 1, and RefundInfo, whose
 * four fields match those returned in FiscalReceiptDataResultModel.
 */
using System;

namespace NorbeRex.FiscalDriveModels
{
    public class RefundInfo
    {
        public string TerminalID { get; set; }

        public string ReceiptSeq { get; set; }

        public string FiscalSign { get; set; }

        public string DateTime { get; set; }
    }

    public class RefundReceipt : Receipt
    {
        public int Operation { get; set; } = 1;

        public RefundInfo RefundInfo { get; set; }
    }
}
