/*
 * Tax dish type row; List() takes its rate from Name's digits.
 */
namespace rkeeper.Menu
{
    class RkeeperTaxDishType
    {
		public string Ident { get; set; }
		public string ItemIdent { get; set; }
		public string Name { get; set; }
	}
}
