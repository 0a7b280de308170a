/*
 * Holds the device info reply: counts and maximums for receipts and Z-reports, free memory
 * figures, terminal and applet identifiers, the current time and receipt sequence as text, and a
 * Locked flag.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class GetInfoResultModel
    {
        public int ZReportMaxCount { get; set; }

        public string AppletVersion { get; set; }

        public int ReceiptCount { get; set; }

        public int AvailablePersistentMemory { get; set; }

        public string TerminalID { get; set; }

        public string CurrentTime { get; set; }

        public int AvailableResetMemory { get; set; }

        public string CurrentReceiptSeq { get; set; }

        public int ReceiptMaxCount { get; set; }

        public int ZReportCount { get; set; }

        public int AvailableDeselectMemory { get; set; }

        public bool Locked { get; set; }

        public string fiscalSn { get; set; }

        public string TIN { get; set; }
    }
}
