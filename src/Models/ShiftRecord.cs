/*
 * Plain record of one shift event, with every stored value held as a string and one computed label
 * for display.
 */
using System;

namespace NorbeRex.Models
{
    public class ShiftRecord
    {
        public string Method { get; set; }
        public string AppletVersion { get; set; }
        public string TerminalId { get; set; }
        public string DateTime { get; set; }
        public string TotalSaleCash { get; set; }
        public string TotalSaleCard { get; set; }
        public string ZReportInfoJson { get; set; }
        public string ShiftId { get; set; }
        /// <summary>
        /// Maps the two known method names to Russian display labels and passes any other value
        /// through unchanged. A null Method reaches the default branch and returns null.
        /// </summary>
        public string MethodDisplay
        {
            get
            {
                switch (Method)
                {
                    case "OpenZReport":
                        return "Открытие смены";
                    case "CloseZReport":
                        return "Закрытие смены";
                    default:
                        return Method; // fallback
                }
            }
        }
    }
}
