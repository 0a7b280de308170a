/*
 * A cheque line built from a catalogue product, adding the marking code and barcode scanned for
 * that line.
 */
namespace NorbeRex.Models
{
    public class ChequeItemViewModel: ProductViewModel
    {
        /// <summary>
        /// Only the seven properties assigned here are carried over from the source product.
        /// </summary>
        public ChequeItemViewModel(ProductViewModel product)
        {
            this.Id = product.Id;
            this.ProductName = product.ProductName;
            this.Group = product.Group;
            this.ParentGroup = product.ParentGroup;
            this.SPIC = product.SPIC;
            this.PackageCode = product.PackageCode;
            this.UnitWeight = product.UnitWeight;
        }
        public string? MarkingCode { get; set; }
        public string? Barcode { get; set; }
    }
}
