/*
 * One generated property type row, deserialized from the server's XML turned into JSON.
 */
namespace rkeeper.Menu
{
    class MenuPropDataType
    {
		public string Ident { get; set; }
		public string ItemIdent { get; set; }
		public string RKTypeName { get; set; }
		public string RKPropName { get; set; }
		public string GUIDString { get; set; }
	}
}
