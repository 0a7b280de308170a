/*
 * Turns fiscal checks, reports and shift-opening slips into raw byte streams and sends them to a
 * named printer. Each print method checks its input and the no-print sentinel, builds bytes with a
 * ReceiptBuilder set up from the paper size in settings and the cp866 encoding, sends them through
 * RawPrinterHelper, then logs. Any exception is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Helpers;
using NorbeRex.Models;
using NorbeRex.Properties;

namespace NorbeRex.Printers
{
    static class EscPosPrinter
    {
        /// <summary>
        /// Sentinel printer name, matched by exact case-sensitive equality, so any other value,
        /// null included, counts as a real printer.
        /// </summary>
        public const string NoPrintValue = "(не печатать)";

        public static bool IsPrintingDisabled(string printerName) => printerName == NoPrintValue;
        /// <summary>
        /// Checks the printer stored in settings, for callers that hold no name.
        /// </summary>
        public static bool IsPrintingDisabled() => IsPrintingDisabled(AppSettings.Default.Printer);

        public static ReceiptPaper GetPaperFromSettings()
        {
            // Maps the PaperWidth setting to a paper size: up to 32 gives Mm58, 33 to 42 gives
            // Mm70, and anything larger, such as 48, gives Mm80.
            int width = AppSettings.Default.PaperWidth;
            return width <= 32 ? ReceiptPaper.Mm58 : width <= 42 ? ReceiptPaper.Mm70 : ReceiptPaper.Mm80;
        }

        public static System.Text.Encoding GetEncoding() => System.Text.Encoding.GetEncoding("cp866");
        
        /// <summary>
        /// Unlike the other print methods, printerName is used as given, with no fallback to the
        /// settings printer. Failures are only logged, so callers cannot tell that a check went
        /// unprinted.
        /// </summary>
        public static void PrintFiscalCheck(FiscalizedOrder order, string header, string printerName, bool groupItem = false)
        {
            try
            {
                if (order == null) return;
                if (IsPrintingDisabled(printerName)) return;
                var builder = new ReceiptBuilder(GetPaperFromSettings(), GetEncoding());
                byte[] data = builder.BuildFiscalCheck(order, header, groupItem);
                RawPrinterHelper.SendBytes(printerName, data, "FiscalCheck");
                Logger.Info($"EscPosPrinter -> PrintFiscalCheck -> Header: {header}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "EscPosPrinter -> PrintFiscalCheck -> Exception");
            }
        }

        public static void PrintReport(GetZReportInfoResultModel zReportInfo, string reportTitle, string cashierName, string printerName = null)
        {
            try
            {
                if (zReportInfo == null) return;
                // A null or empty name falls back to the settings printer before the sentinel
                // check, so the setting alone can disable printing.
                if (string.IsNullOrEmpty(printerName)) printerName = AppSettings.Default.Printer;
                if (IsPrintingDisabled(printerName)) return;
                var builder = new ReceiptBuilder(GetPaperFromSettings(), GetEncoding());
                byte[] data = builder.BuildReport(zReportInfo, reportTitle, cashierName);
                RawPrinterHelper.SendBytes(printerName, data, "Report");
                Logger.Info($"EscPosPrinter -> PrintReport -> Title: {reportTitle}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "EscPosPrinter -> PrintReport -> Exception");
            }
        }

        public static void PrintOpenShift(string terminalID, string cashierName, string printerName = null)
        {
            try
            {
                if (string.IsNullOrEmpty(printerName)) printerName = AppSettings.Default.Printer;
                if (IsPrintingDisabled(printerName)) return;
                var builder = new ReceiptBuilder(GetPaperFromSettings(), GetEncoding());
                byte[] data = builder.BuildOpenShift(terminalID, cashierName);
                RawPrinterHelper.SendBytes(printerName, data, "OpenShift");
                Logger.Info($"EscPosPrinter -> PrintOpenShift -> TerminalID: {terminalID}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "EscPosPrinter -> PrintOpenShift -> Exception");
            }
        }

        /// <summary>
        /// GetPaperFromSettings does not consult this list; it works from the thresholds 32 and 42.
        /// </summary>
        public static readonly List<int> PaperWidths = new List<int> { 58, 70, 80 };
    }
}
