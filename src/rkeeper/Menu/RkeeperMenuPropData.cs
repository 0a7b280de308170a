/*
 * One generated property value, linked to an object through ObjectIdent.
 */
namespace rkeeper.Menu
{
    class RkeeperMenuPropData
    {
		public string Ident { get; set; }
		public string ItemIdent { get; set; }
		public string RKTypeIdent { get; set; }
		public string ObjectIdent { get; set; }
		public string PropertyVal { get; set; }
	}
}
