/*
 * Builds two product lists from menu, category and modifier reference data fetched through the
 * rkeeper managers. The first list keeps only products that are marked for labeling, either
 * through a listed modifier parent or because their MXIK code is in the mark list. The second list
 * holds only IsRozliv products. GetProductViewModelList relies on RkeeperModifierManager filling
 * ModiScheme on each modifier so that products can be joined to their modifiers.
 */
using System.Collections.Generic;
using System.Linq;
using NorbeRex.Dbs;
using NorbeRex.Models;
using NorbeRex.Properties;
using rkeeper.Menu;

namespace NorbeRex.rkeeper;

public class RkeeperDataManager
{
    public static List<ProductViewModel> GetProductViewModelList()
    {
        // Modifier parent idents come from the comma-separated setting, and entries that do not
        // parse as long are skipped, so "12,abc,34" yields 12 and 34. An empty setting leaves the
        // list empty, so only the MXIK test can admit a product.
        var markModis = new List<long>();

        if (!string.IsNullOrEmpty(AppSettings.Default.RkMarkModiParent))
        {
            foreach (var markModiText in AppSettings.Default.RkMarkModiParent.Split(','))
            {
                if (long.TryParse(markModiText, out var modi))
                {
                    markModis.Add(modi);
                }
            }

        }

        var mxikList = ProductsDbManager.GetMarkList();
        var categories = new RkeeperCategoryManager().List();
        // IsRozliv items are left out here and are returned by GetProductModelList instead.
        var products = new RkeeperMenuManager().List().Where(w => !w.IsRozliv);
        var modis = new RkeeperModifierManager().List();
        
        // Left joins go from product to its category, from that category to its parent, and from
        // product to modifiers sharing its ModiScheme. A product is kept if any joined modifier
        // has a listed parent or if its MXIK is in the mark list. A product admitted only by MXIK
        // still gets ConfiguredAsLabeled true when it has any modifier at all.
        var productVms = (from product in products
                join g1 in categories on product.MainParentIdent equals g1.Ident into g1s
                from g1 in g1s.DefaultIfEmpty()
                join g2 in categories on g1?.MainParentIdent equals (long?)g2.Ident into g2s
                from g2 in g2s.DefaultIfEmpty()
                join modi in modis on (long?)product.ModiScheme equals modi.ModiScheme into productModis
                from modi in productModis.DefaultIfEmpty()
                where (modi != null && markModis.Contains(modi.MainParentIdent)) || mxikList.Contains(product.MXIK)
                select new ProductViewModel
                {
                    // With both category levels found, Group is the direct category and
                    // ParentGroup its parent. With only one level, Group is null and ParentGroup
                    // is that category. Barcodes text "[111, 222]" becomes "111" and "222".
                    Id = product.Ident.ToString(),
                    ProductName = product.Name,
                    Group = g2 == null ? null : g1?.Name,
                    ParentGroup = g2?.Name ?? g1?.Name,
                    SPIC = product.MXIK,
                    PackageCode = product.PackageCode,
                    Barcodes = !string.IsNullOrEmpty(product.BarCodes) ?
                        new List<string>(product.BarCodes.Replace("[", "").Replace("]", "").Split(',')
                            .Select(s => s.Trim())) : null,
                    ConfiguredAsLabeled = modi != null
                });


        // The modifier join can yield several rows for one product, one per matching modifier.
        // Grouping by Id keeps one row per product and takes every value from the first row.
        return productVms.GroupBy(g => g.Id).Select(s => new ProductViewModel
        {
            Id = s.Key,
            ProductName = s.First().ProductName,
            Group = s.First().Group,
            ParentGroup = s.First().ParentGroup,
            SPIC = s.First().SPIC,
            PackageCode = s.First().PackageCode,
            Barcodes = s.First().Barcodes,
            ConfiguredAsLabeled = s.First().ConfiguredAsLabeled
        }).ToList();
    }

    /// <summary>
    /// Returns only IsRozliv products, with no category, barcode or labeling data and no filtering
    /// by marks.
    /// </summary>
    public static List<ProductModel> GetProductModelList()
    {
        var products = (new RkeeperMenuManager().List()).Where(w => w.IsRozliv).ToList();

        var productVms = from product in products
            select new ProductModel()
            {
                Id = product.Ident.ToString(),
                ProductName = product.Name,
                SPIC = product.MXIK,
                PackageCode = product.PackageCode,
            };

        return productVms.ToList();
    }
}
