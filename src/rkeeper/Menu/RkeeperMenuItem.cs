using System.Data.SQLite;

namespace rkeeper.Menu
{
	public class RkeeperMenuItem
	{	
		/// <summary>
		/// Идентификатор
		/// </summary>
		public long Ident { get; set; }
		public string GUIDString { get; set; }
		public string Code { get; set; }
		/// <summary>
		/// Наименование
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// rsActive — Активная запись, доступны и использование и изменение параметров; 
		/// rsDeleted — Скрытая: только для информации, но не для использования. 
		/// Доводится до сведения администратора при многоместном режиме. 
		/// Все параметры представлены в режиме чтения; 
		/// rsHiden — Удалённая: только для информации (контроля), но не для использования. 
		/// Предварительно из базы данных скрываются все рестораны, размещённые на данном месте.
		/// </summary>
		public string Status { get; set; }
		public string UseStartSale { get; set; }
		/// <summary>
		/// Путь к группе: Напитки\Алкоголь\Пиво Разливное\
		/// </summary>
		public string CategPath { get; set; }
		/// <summary>
		/// Идентификатор родительской группы
		/// </summary>
		public long MainParentIdent { get; set; }
		/// <summary>
		/// Идентификатор модификатора
		/// </summary>
		public long ModiScheme { get; set; }
		/// <summary>
		/// sotMenuItem – позиция меню, которая не является комбо; 
		/// sotComboMenuItem – позиция меню, которая является комбо.
		/// </summary>
		public string SaleObjectType { get; set; }
		public string ComboScheme { get; set; }
		/// <summary>
		/// Идентификатор типа НДС. 
		/// </summary>
		public string TaxDishType { get; set; } 
		/// <summary>
		/// штрихкод
		/// </summary>
		public string BarCodes { get; set; } 
		public string MXIK { get; set; }
		/// <summary>
		/// размер НДС
		/// </summary>
		public string Tax { get; set; }
		public string PackageCode { get; set; }
		/// <summary>
		/// Is Active
		/// </summary>
		public bool IsActive => Status == "rsActive";
		public bool IsCombo => SaleObjectType == "sotComboMenuItem";

		public bool IsRozliv { get; set; }

		public override string ToString()
		{
			return $"Name:{Name}, Code:{Code}, MainParentIdent:{MainParentIdent}, ModiScheme:{ModiScheme}, CategPath:{CategPath}, MXIK:{MXIK}, Tax:{Tax}, PackageCode:{PackageCode}";
		}
		/// <summary>
		/// Минимальная сумма позиции при вводе суммой по умолчанию
		/// </summary>
		public string MinTarifAmount { get; set; }
		/// <summary>
		/// Максимальная сумма позиции при вводе суммой по умолчанию
		/// </summary>
		public string MaxTarifAmount { get; set; }
	}
}
