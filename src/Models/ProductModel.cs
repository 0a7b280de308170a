/*
 * Describes a product. The base model carries identity and codes; the view model adds grouping,
 * barcodes, a unit weight that defaults to 0 and a labeled flag that defaults to false. Barcodes
 * has no initializer, so it stays null until set.
 */
using System.Collections.Generic;

namespace NorbeRex.Models
{
    public class ProductModel
    {
        public string Id { get; set; }
        public string ProductName { get; set; }
        public string SPIC { get; set; }
        public string PackageCode  { get; set; }
    }
    public class ProductViewModel: ProductModel
    {
        public string Group { get; set; }
        public string ParentGroup { get; set; }

        // Множество штрихкодов — можно хранить как List<string>
        public List<string> Barcodes { get; set; }

        public decimal UnitWeight { get; set; } = 0;

        public bool ConfiguredAsLabeled { get; set; } = false;
    }
}
