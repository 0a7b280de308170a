/*
 * Wraps the Windows spooler calls in the order the spooler requires: open the printer, start a RAW
 * document, start a page, write, then end the page, end the document and close. Nested finally
 * blocks undo only the steps that succeeded, in reverse order. Any failed step becomes a
 * Win32Exception with the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorbeRex.Printers
{
    /// <summary>
    /// Sends raw bytes (ESC/POS) to a Windows printer queue through the spooler, bypassing the driver.
    /// </summary>
    internal static class RawPrinterHelper
    {
        /// <summary>
        /// Field order and Unicode strings match the spooler's level-1 document info; a null output
        /// file sends the job to the printer itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

        /// <summary>Throws Win32Exception when the spooler refuses the job.</summary>
        public static void SendBytes(string printerName, byte[] data, string docName)
        {
            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Level 1 matches DOCINFO, and a return of 0 means no job was created. The RAW
                // datatype has the spooler pass the bytes on unchanged.
                if (StartDocPrinter(hPrinter, 1, new DOCINFO { pDocName = docName, pDatatype = "RAW" }) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    if (!StartPagePrinter(hPrinter))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    bool ok = WritePrinter(hPrinter, data, data.Length, out int written);
                    // The page is ended before the write result is checked, so it is closed even
                    // when a short or failed write throws.
                    EndPagePrinter(hPrinter);
                    if (!ok || written != data.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                // Reached only after OpenPrinter succeeded, because its failure throws before the
                // try.
                ClosePrinter(hPrinter);
            }
        }
    }
}
