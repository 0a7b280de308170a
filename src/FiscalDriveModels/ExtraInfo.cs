/*
 * Optional receipt details. The strings default to empty, so unset ones serialize as "" rather
 * than null. Other has no default and stays null, and CardType starts at 2.
 */
using Newtonsoft.Json;

namespace NorbeRex.FiscalDriveModels
{
    public class ExtraInfo
    {
        public string TIN { get; set; } = string.Empty;

        public string PhoneNumber { get; set; } = string.Empty;

        public string QRPaymentID { get; set; } = string.Empty;

        public int QRPaymentProvider { get; set; }

        public uint CardType { get; set; } = 2;

        public string CardNumber { get; set; } = string.Empty;

        public string PPTID { get; set; } = string.Empty;

        public string Other { get; set; }
    }
}
