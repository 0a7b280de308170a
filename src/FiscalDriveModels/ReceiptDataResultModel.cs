/*
 * Common receipt reply fields, all plain strings, including DateTime, which is text rather than
 * System.DateTime.
 */
using Newtonsoft.Json;
using System;

namespace NorbeRex.FiscalDriveModels
{
    public class ReceiptDataResultModel
    {
        public string TerminalID { get; set; }

        public string DateTime { get; set; }

        public string AppletVersion { get; set; }

        public string fiscalSn { get; set; }

    }
}
