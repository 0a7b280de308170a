/*
 * Plain data holder for a product check: product and package codes, an integer amount and an array
 * of string ids.
 */
namespace NorbeRex.Models
{
    public class ValidationMarkingCodeProductModel
    {
        public string comitentTin { get; set; }
        public string productCode { get; set; }
        public string packageCode { get; set; }
        public int amount { get; set; }
        public string[] kmIds { get; set; }
    }

}
