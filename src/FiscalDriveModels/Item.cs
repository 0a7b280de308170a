/*
 * Models one receipt line and an optional commission party. Every public member of Item is
 * serialized under its own name except ItemId, which has JsonIgnore and so stays local to the
 * program. A null CommissionInfo is written as null, because Newtonsoft keeps nulls by default.
 */
using Newtonsoft.Json;

namespace NorbeRex.FiscalDriveModels
{
    public class CommissionInfo
    {
        public string PINFL { get; set; }

        public string TIN { get; set; }
    }

    public class Item
    {
        [JsonIgnore]
        public string ItemId { get; set; }

        public int Discount { get; set; }

        public long Amount { get; set; }

        public string Label { get; set; }

        public long VAT { get; set; }

        public long Units { get; set; }

        public string Name { get; set; }

        public string SPIC { get; set; }

        public int VATPercent { get; set; }

        public long Price { get; set; }

        public CommissionInfo CommissionInfo { get; set; }

        public string Barcode { get; set; }

        public string PackageCode { get; set; }

        public long Other { get; set; }

        public long OwnerType { get; set; }

        public bool IsRozliv { get; set; }

        public int MlAmount { get; set; }
    }
}
