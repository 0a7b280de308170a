/*
 * Reads the iiko cash server entity store from the current user's application data folder, using
 * the SQL Server Compact file entities.sdf when it exists and otherwise the SQLite file
 * entities.db. The constructor picks the backend once. Each public query then creates a
 * short-lived BaseDataContext through GetDataContext, reads under the shared gate lock and
 * disposes the context. The CE backend reuses one connection opened in the constructor and queries
 * it through LINQ to SQL. The SQLite backend opens its own connection per context and loads whole
 * tables into memory. Dispose must be called to close the CE connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SQLite;
using System.Data.SqlServerCe;
using System.Xml.Linq;
using System.Linq;
using System.IO;
using NorbeRex.Dbs;
using NorbeRex.Models;
using NorbeRex.Properties;

namespace NorbeRex.iiko.db
{
    public sealed class IIKODataStorage : IDisposable
    {
        /// <summary>
        /// Opened once in the constructor and shared by every SqlCeDataContext. It stays null when
        /// the SQLite backend is chosen, which is why Dispose uses a null-conditional call.
        /// </summary>
        private readonly IDbConnection ceConnection;
        private readonly string cePath;
        private readonly string sqlitePath;

        /// <summary>
        /// Set only in the constructor: true routes GetDataContext to the CE backend, false to
        /// SQLite.
        /// </summary>
        private readonly bool useSqlCe;
        public string DbFileName => "entities.sdf";
        public string SqliteFileName => "entities.db";

        // <summary>
        // Путь к используемому файлу БД (sdf или db)
        // </summary>
        public string DatabaseFileFullPath { get; }


        /// <summary>
        /// Serializes every query and Dispose, so two contexts never use the single shared CE
        /// connection at the same time.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Throws FileNotFoundException when neither file exists in the folder. When both exist,
        /// the .sdf file wins and DatabaseFileFullPath reports it.
        /// </summary>
        public IIKODataStorage()
        {
            lock (gate)
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Both candidate files sit in this one fixed subfolder under the roaming
                // application data folder.
                var dbDir = Path.Combine(appData, "iiko\\CashServer\\EntitiesStorage\\Entities");

                cePath = Path.Combine(dbDir, DbFileName);
                sqlitePath = Path.Combine(dbDir, SqliteFileName);

                var hasCe = File.Exists(cePath);
                var hasSqlite = File.Exists(sqlitePath);

                DatabaseFileFullPath = hasCe ? cePath : sqlitePath;

                if (hasCe)
                {
                    useSqlCe = true;
                    var cs =
                        "Persist Security Info=False; " +
                        $"Data Source={cePath}; " +
                        "File Mode='Read Write'; " +
                        "Max Database Size=2048; " +
                        "SSCE:Default Lock Timeout=300000; " +
                        "Flush interval=1";

                    // Left open for the storage's lifetime. Each SqlCeDataContext wraps this same
                    // connection, and only Dispose closes it.
                    ceConnection = new SqlCeConnection(cs);
                    ceConnection.Open();
                    return;
                }

                // SQLite needs no connection here, because each SqliteRawDataContext opens
                // sqlitePath itself.
                if (hasSqlite)
                {
                    useSqlCe = false;
                    return;
                }

                throw new FileNotFoundException("Не найден ни файл entities.sdf, ни entities.db");
            }
        }


        /// <summary>
        /// Splits source into consecutive batches of at most size items, in enumeration order. For
        /// example, 450 ids with size 200 give batches of 200, 200 and 50. A fresh list is started
        /// after each yield, so batches already handed out are not changed later. An empty source
        /// yields nothing.
        /// </summary>
        private static IEnumerable<List<Guid>> ChunkGuids(ICollection<Guid> source, int size)
        {
            var batch = new List<Guid>(size);
            foreach (var g in source)
            {
                batch.Add(g);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<Guid>(size);
                }
            }
            if (batch.Count > 0)
                yield return batch;
        }

        /// <summary>
        /// Creates a new context on every call. The caller owns it and disposes it inside the gate
        /// lock.
        /// </summary>
        private BaseDataContext GetDataContext()
        {
            if (useSqlCe)
                return new SqlCeDataContext(ceConnection);

            return new SqliteRawDataContext(sqlitePath);
        }

        /// <summary>
        /// Returns null when no product has that id. On SQLite the whole Products table is loaded
        /// and searched in memory.
        /// </summary>
        public IikoProduct GetProduct(Guid productId)
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    return context.Products.FirstOrDefault(p => p.Id == productId);
                }
            }
        }

        /// <summary>
        /// Returns every group, deleted ones included; nothing is filtered here.
        /// </summary>
        public List<IikoProductGroup> GetProductGroups()
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    return context.ProductGroups.ToList();
                }
            }
        }

        /// <summary>
        /// Includes deleted products; callers that need only live ones filter on Deleted
        /// themselves.
        /// </summary>
        public List<IikoProduct> GetProducts()
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    return context.Products.ToList();
                }
            }
        }

        public List<IikoProductBarcode> GetProductBarcodes()
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    return context.ProductBarcodes.ToList();
                }
            }
        }

        /// <summary>
        /// Matches the exact Type string. With SQLite the filter runs in memory after every entity
        /// has been loaded.
        /// </summary>
        public List<IikoEntity> GetEntities(string type)
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    return context.Entities.Where(w => w.Type == type).ToList();
                }
            }
        }

        /// <summary>
        /// Each unit's code is the text of the code element under the root of its stored XML.
        /// Entities whose XML fails to parse or whose code is blank are skipped rather than failing
        /// the call. Locking happens inside GetEntities, so the parsing runs outside the lock on
        /// the returned list.
        /// </summary>
        public List<UnitModel> GetUnits()
        {
            var result = new List<UnitModel>();
            var unitEntities = GetEntities("Resto.CashServer.Data.Entities.CashServerEntities.MeasuringUnit");

            foreach (var entity in unitEntities)
            {
                try
                {
                    var doc = XDocument.Parse(entity.Xml);
                    var code = doc.Root?.Element("code")?.Value;
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        result.Add(new UnitModel { Id = entity.Id, Code = code });
                    }
                }
                catch
                {
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds rows only for products that count as marked. A product is marked when it is not
        /// deleted and either its nomenclature code entity's XML has isMarked equal to true, or its
        /// SPIC is in ProductsDbManager's mark list. Each row carries the names of its group and
        /// that group's parent, the SPIC and package code split from UzFiscalCode, the weight
        /// scaled by 1000, and its barcodes. Products, groups and entities are read into memory
        /// once, and barcodes are fetched afterwards in one batched call.
        /// </summary>
        public List<ProductViewModel> GetProductViewModelList()
        {
            lock (gate)
            {
                // An empty or whitespace FiscalSeparator setting falls back to "//".
                string separator = !string.IsNullOrWhiteSpace(AppSettings.Default.FiscalSeparator)
                    ? AppSettings.Default.FiscalSeparator
                    : "//";

                using (var context = GetDataContext())
                {
                    var result = new List<ProductViewModel>();
                    var products = context.Products.ToList();

                    // A repeated id overwrites the earlier entry through the indexer instead of
                    // throwing as Dictionary.Add would.
                    var groupById = new Dictionary<Guid, IikoProductGroup>();
                    foreach (var g in context.ProductGroups)
                    {
                        groupById[g.Id] = g;
                    }

                    var entityXmlById = new Dictionary<Guid, string>();
                    foreach (var e in context.Entities)
                    {
                        entityXmlById[e.Id] = e.Xml;
                    }

                    var markSet = new HashSet<string>(ProductsDbManager.GetMarkList());

                    // Many products share one nomenclature code, so each code's XML is parsed at
                    // most once. A missing entity, empty XML or parse failure is cached as not
                    // marked.
                    var markCache = new Dictionary<Guid, bool>();

                    var productIds = new List<Guid>();

                    foreach (var product in products)
                    {
                        if (product.Deleted) continue;

                        string uzSpic = null, uzPackage = null;
                        if (!string.IsNullOrEmpty(product.UzFiscalCode))
                        {
                            // With separator "//", the value "00123//456" gives SPIC "00123" and
                            // package "456". A value without the separator gives only a SPIC, and
                            // any parts after the second are ignored.
                            var parts = product.UzFiscalCode.Split(new[] { separator }, StringSplitOptions.None);
                            if (parts.Length > 0) uzSpic = parts[0];
                            if (parts.Length > 1) uzPackage = parts[1];
                        }

                        bool isMarked = false;
                        if (product.OuterEconomicActivityNomenclatureCode.HasValue)
                        {
                            var nomenclatureCodeId = product.OuterEconomicActivityNomenclatureCode.Value;

                            if (!markCache.TryGetValue(nomenclatureCodeId, out isMarked))
                            {
                                if (entityXmlById.TryGetValue(nomenclatureCodeId, out var xmlStr) && !string.IsNullOrEmpty(xmlStr))
                                {
                                    try
                                    {
                                        var doc = XDocument.Parse(xmlStr);
                                        var node = doc.Root?.Element("isMarked");
                                        // Only the exact text "true" counts. "True" or a missing
                                        // element leaves the product unmarked by this route.
                                        isMarked = node?.Value == "true";
                                    }
                                    catch
                                    {
                                        isMarked = false;
                                    }
                                }

                                markCache[nomenclatureCodeId] = isMarked;
                            }
                        }

                        // An unmarked product still passes when its SPIC is in the mark list;
                        // every other unmarked product is skipped.
                        if (!isMarked && (string.IsNullOrEmpty(uzSpic) || !markSet.Contains(uzSpic)))
                            continue;

                        string groupName = null, parentGroupName = null;

                        // Group names come from at most two levels: the direct parent and the
                        // parent's parent. A group id not found in groupById leaves the matching
                        // name null.
                        if (product.ParentId != null)
                        {
                            if (groupById.TryGetValue(product.ParentId.Value, out var parent))
                            {
                                groupName = parent.NameValue;

                                if (parent.ParentId != null)
                                {
                                    if (groupById.TryGetValue(parent.ParentId.Value, out var parentParent))
                                        parentGroupName = parentParent.NameValue;
                                }
                            }
                        }

                        // productIds and result grow together, so index i of one matches index i
                        // of the other when barcodes are attached below.
                        productIds.Add(product.Id);
                        // UnitWeight is multiplied by 1000 and rounded with Math.Round's default
                        // round-half-to-even rule, so 0.25 becomes 250 and 0.0005 becomes 0.
                        result.Add(new ProductViewModel
                        {
                            Id = product.Id.ToString(),
                            Group = groupName,
                            ParentGroup = parentGroupName,
                            ProductName = product.NameValue,
                            SPIC = uzSpic,
                            PackageCode = uzPackage,
                            UnitWeight = Math.Round(product.UnitWeight * 1000),
                            Barcodes = new List<string>()
                        });
                    }

                    // Only barcodes of the kept products are fetched, in batches chosen by the
                    // backend.
                    var barcodesLookup = context
                        .GetBarcodesByProductIds(productIds)
                        .ToLookup(b => b.ProductId, b => b.Barcode);

                    for (int i = 0; i < result.Count; i++)
                    {
                        // A lookup returns an empty sequence for a missing key, so a product
                        // without barcodes gets an empty list rather than null.
                        result[i].Barcodes = barcodesLookup[productIds[i]].ToList();
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Returns non-deleted products whose measuring unit entity has a code element equal to
        /// Settings.Default.RozlivUnitCode. SPIC and package code are split from UzFiscalCode the
        /// same way as in GetProductViewModelList. The join runs in memory after all products and
        /// unit entities are loaded. Products whose unit id matches no entity, or whose unit XML is
        /// empty, drop out.
        /// </summary>
        public List<ProductModel> GetProductModelList()
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    var result = new List<ProductModel>();

                    // Получаем все продукты
                    var products = context.Products.ToList();

                    // Получаем все сущности единиц измерения
                    var unitEntities = context.Entities
                        .Where(w => w.Type == "Resto.CashServer.Data.Entities.CashServerEntities.MeasuringUnit")
                        .ToList();

                    // Соединяем продукты с их единицами измерения по Guid
                    var query = from product in products
                                join unit in unitEntities on product.MeasuringUnit equals unit.Id
                                where !product.Deleted
                                      && !string.IsNullOrEmpty(unit.Xml)
                                let doc = XDocument.Parse(unit.Xml)
                                let code = doc.Root?.Element("code")?.Value
                                where code == Settings.Default.RozlivUnitCode
                                select new
                                {
                                    Id = product.Id.ToString(),
                                    ProductName = product.NameValue,
                                    UzFiscalCode = product.UzFiscalCode,
                                    UnitWeight = product.UnitWeight
                                };


                    // Materializing here runs the join and XDocument.Parse for each candidate.
                    // Unit XML that fails to parse throws at this point and ends the whole call,
                    // whereas GetUnits skips such entities.
                    var list = query.ToList();

                    foreach (var item in list)
                    {
                        string spic = null;
                        string packageCode = null;

                        if (!string.IsNullOrEmpty(item.UzFiscalCode))
                        {
                            string separator = !string.IsNullOrWhiteSpace(AppSettings.Default.FiscalSeparator)
                                               ? AppSettings.Default.FiscalSeparator
                                               : "//";
                            var parts = item.UzFiscalCode.Split(new[] { separator }, StringSplitOptions.None);
                            if (parts.Length > 0)
                                spic = parts[0];
                            if (parts.Length > 1)
                                packageCode = parts[1];
                        }

                        result.Add(new ProductModel
                        {
                            Id = item.Id,
                            ProductName = item.ProductName,
                            PackageCode = packageCode,
                            SPIC = spic
                        });
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Returns the distinct SPICs, meaning the part of each non-deleted product's UzFiscalCode
        /// before the separator. Full codes are de-duplicated before splitting and the SPICs again
        /// afterwards, so "123//A" and "123//B" yield "123" only once.
        /// </summary>
        public List<string> GetMXIKList()
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    // Получаем все непустые UzFiscalCode
                    var mxikList = context.Products
                        .Where(p => p.Deleted == false
                                    && p.UzFiscalCode != null
                                    && p.UzFiscalCode != "")
                        .Select(p => p.UzFiscalCode)
                        .Distinct()
                        .ToList()
                        .Where(w => !string.IsNullOrEmpty(w))
                        .ToList();

                    var result = new List<String>();

                    string separator = !string.IsNullOrWhiteSpace(AppSettings.Default.FiscalSeparator)
                                       ? AppSettings.Default.FiscalSeparator
                                       : "//";


                    foreach (var item in mxikList)
                    {
                        var parts = item.Split(new[] { separator }, StringSplitOptions.None);
                        if (parts.Length > 0)
                        {
                            result.Add(parts[0]);
                        }
                    }

                    return result.Distinct().ToList();
                }
            }
        }

        /// <summary>
        /// Closes only the shared CE connection. SQLite connections belong to their per-call
        /// contexts and are disposed with them.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                ceConnection?.Dispose();
            }
        }

        /// <summary>
        /// Common surface of both backends: four table views, a batched barcode lookup by product
        /// id, and disposal. Queries written against these IQueryable properties are translated to
        /// SQL on CE but run in memory on SQLite.
        /// </summary>
        private abstract class BaseDataContext : IDisposable
        {
            public abstract IQueryable<IikoProduct> Products { get; }
            public abstract IQueryable<IikoProductGroup> ProductGroups { get; }
            public abstract IQueryable<IikoProductBarcode> ProductBarcodes { get; }
            public abstract IQueryable<IikoEntity> Entities { get; }

            public abstract List<IikoProductBarcode> GetBarcodesByProductIds(ICollection<Guid> ids);

            public abstract void Dispose();
        }

        /// <summary>
        /// Wraps the shared CE connection in a LINQ to SQL DataContext created per call.
        /// </summary>
        private sealed class SqlCeDataContext : BaseDataContext
        {
            private readonly LocalDataContext context;
            public SqlCeDataContext(IDbConnection connection) { context = new LocalDataContext(connection); }
            public override IQueryable<IikoProduct> Products => context.Products;
            public override IQueryable<IikoProductGroup> ProductGroups => context.ProductGroups;
            public override IQueryable<IikoProductBarcode> ProductBarcodes => context.ProductBarcodes;
            public override IQueryable<IikoEntity> Entities => context.Entities;

            /// <summary>
            /// Returns an empty list for null or empty ids. Otherwise it runs one query per batch
            /// of 200 ids, each translated into a SQL IN over that batch, and appends the results
            /// in batch order.
            /// </summary>
            public override List<IikoProductBarcode> GetBarcodesByProductIds(ICollection<Guid> ids)
            {
                var result = new List<IikoProductBarcode>();
                if (ids == null || ids.Count == 0) return result;

                foreach (var chunk in IIKODataStorage.ChunkGuids(ids, 200))
                {
                    result.AddRange(
                        context.ProductBarcodes
                            .Where(b => chunk.Contains(b.ProductId))
                            .ToList()
                    );
                }
                return result;
            }
            public override void Dispose() => context.Dispose();

            /// <summary>
            /// Exposes the tables through GetTable, which relies on the Table and Column attributes
            /// on the entity classes below.
            /// </summary>
            private sealed class LocalDataContext : DataContext
            {
                public LocalDataContext(IDbConnection connection) : base(connection) { }
                public Table<IikoProduct> Products => this.GetTable<IikoProduct>();
                public Table<IikoProductGroup> ProductGroups => this.GetTable<IikoProductGroup>();
                public Table<IikoProductBarcode> ProductBarcodes => this.GetTable<IikoProductBarcode>();
                public Table<IikoEntity> Entities => this.GetTable<IikoEntity>();
            }
        }

        /// <summary>
        /// Opens its own SQLite connection to the file and reads with hand-written SQL. Each table
        /// property runs a full SELECT on every access and wraps the rows as an in-memory
        /// queryable. Reading Products twice therefore scans the table twice.
        /// </summary>
        private sealed class SqliteRawDataContext : BaseDataContext
        {
            private readonly SQLiteConnection connection;
            public SqliteRawDataContext(string dbPath)
            {
                connection = new SQLiteConnection($"Data Source={dbPath};Version=3;");
                connection.Open();
            }
            public override IQueryable<IikoProduct> Products => GetProducts().AsQueryable();
            public override IQueryable<IikoProductGroup> ProductGroups => GetProductGroups().AsQueryable();
            public override IQueryable<IikoProductBarcode> ProductBarcodes => GetProductBarcodes().AsQueryable();
            public override IQueryable<IikoEntity> Entities => GetEntities().AsQueryable();

            /// <summary>
            /// Columns are read by position in SELECT order. Nullable text and ids become null, and
            /// a null MeasuringUnit becomes Guid.Empty because that property is not nullable.
            /// </summary>
            private List<IikoProduct> GetProducts()
            {
                var list = new List<IikoProduct>();
                const string sql = @"SELECT Id, NameValue, Deleted, ParentId, UzFiscalCode,
                                            UnitWeight, OuterEconomicActivityNomenclatureCode, MeasuringUnit
                                     FROM Products";
                using (var cmd = new SQLiteCommand(sql, connection))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new IikoProduct
                        {
                            Id = r.GetGuid(0),
                            NameValue = r.IsDBNull(1) ? null : r.GetString(1),
                            Deleted = r.GetBoolean(2),
                            ParentId = r.IsDBNull(3) ? (Guid?)null : r.GetGuid(3),
                            UzFiscalCode = r.IsDBNull(4) ? null : r.GetString(4),
                            UnitWeight = r.GetDecimal(5),
                            OuterEconomicActivityNomenclatureCode = r.IsDBNull(6) ? (Guid?)null : r.GetGuid(6),
                            MeasuringUnit = r.IsDBNull(7) ? Guid.Empty : r.GetGuid(7)
                        });
                    }
                }
                return list;
            }

            /// <summary>
            /// Reads only Id, NameValue and ParentId, so Deleted and IsVisibleInCurrentDepartment
            /// keep their default values on this backend.
            /// </summary>
            private List<IikoProductGroup> GetProductGroups()
            {
                var list = new List<IikoProductGroup>();
                const string sql = @"SELECT Id, NameValue, ParentId FROM ProductGroups";
                using (var cmd = new SQLiteCommand(sql, connection))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new IikoProductGroup
                        {
                            Id = r.GetGuid(0),
                            NameValue = r.IsDBNull(1) ? null : r.GetString(1),
                            ParentId = r.IsDBNull(2) ? (Guid?)null : r.GetGuid(2)
                        });
                    }
                }
                return list;
            }

            /// <summary>
            /// Returns every barcode row of every product; GetBarcodesByProductIds below reads only
            /// the requested ones.
            /// </summary>
            private List<IikoProductBarcode> GetProductBarcodes()
            {
                var list = new List<IikoProductBarcode>();
                const string sql = @"SELECT ProductId, Barcode FROM ProductsBarcodes";
                using (var cmd = new SQLiteCommand(sql, connection))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new IikoProductBarcode
                        {
                            ProductId = r.GetGuid(0),
                            Barcode = r.GetString(1)
                        });
                    }
                }
                return list;
            }

            /// <summary>
            /// Loads entities of every type; callers filter by Type themselves.
            /// </summary>
            private List<IikoEntity> GetEntities()
            {
                var list = new List<IikoEntity>();
                const string sql = @"SELECT Id, Xml, Type FROM Entities";
                using (var cmd = new SQLiteCommand(sql, connection))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new IikoEntity
                        {
                            Id = r.GetGuid(0),
                            Xml = r.IsDBNull(1) ? null : r.GetString(1),
                            Type = r.IsDBNull(2) ? null : r.GetString(2)
                        });
                    }
                }
                return list;
            }

            public override List<IikoProductBarcode> GetBarcodesByProductIds(ICollection<Guid> ids)
            {
                var result = new List<IikoProductBarcode>();
                if (ids == null || ids.Count == 0) return result;

                // пачками по 500
                foreach (var chunk in IIKODataStorage.ChunkGuids(ids, 500))
                {
                    var paramNames = new string[chunk.Count];
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        for (int i = 0; i < chunk.Count; i++)
                        {
                            paramNames[i] = "@p" + i;
                            // Each id is bound as text in the hyphenated 36-character form,
                            // upper-cased. The IN comparison therefore matches only ProductId
                            // values stored in that same text form.
                            cmd.Parameters.Add(new SQLiteParameter(paramNames[i], chunk[i].ToString("D").ToUpperInvariant()));
                        }

                        cmd.CommandText = "SELECT ProductId, Barcode FROM ProductsBarcodes " +
                                          "WHERE ProductId IN (" + string.Join(",", paramNames) + ")";

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                result.Add(new IikoProductBarcode
                                {
                                    ProductId = r.GetGuid(0),
                                    Barcode = r.GetString(1)
                                });
                            }
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Closes this context's own connection; the storage's Dispose never touches it.
            /// </summary>
            public override void Dispose() => connection?.Dispose();
        }


    }

    /// <summary>
    /// LINQ to SQL mapping of the Entities table, which the SQLite backend also fills by hand. Type
    /// names the kind of entity, and Xml holds its data, parsed by the callers.
    /// </summary>
    [Table(Name = "Entities")]
    public class IikoEntity
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", CanBeNull = false)]
        public Guid Id { get; set; }

        [Column(DbType = "NVarChar(MAX)", CanBeNull = true)]
        public string Xml { get; set; }

        [Column]
        public string Type { get; set; }
    }

    /// <summary>
    /// Mapping of the Products table. ParentId points to a product group, MeasuringUnit and
    /// OuterEconomicActivityNomenclatureCode point to entity ids, and UzFiscalCode holds SPIC and
    /// package code joined by the fiscal separator.
    /// </summary>
    [Table(Name = "Products")]
    public class IikoProduct
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", CanBeNull = false)]
        public Guid Id { get; set; }

        [Column(CanBeNull = false)]
        public bool Deleted { get; set; }

        [Column(DbType = "NVarChar(1000)", CanBeNull = true)]
        public string NameValue { get; set; }

        [Column(DbType = "UniqueIdentifier NULL", CanBeNull = true)]
        public Guid? ParentId { get; set; }

        [Column(DbType = "UniqueIdentifier NULL", CanBeNull = true)]
        public Guid? OuterEconomicActivityNomenclatureCode { get; set; }

        [Column(DbType = "NVarChar(1000)", CanBeNull = true)]
        public string UzFiscalCode { get; set; }

        [Column(CanBeNull = true)]
        public decimal UnitWeight { get; set; }

        [Column]
        public Guid MeasuringUnit { get; set; }
    }

    /// <summary>
    /// Mapping of the ProductsBarcodes table; a product may have several rows, which is why
    /// barcodes are grouped into a lookup.
    /// </summary>
    [Table(Name = "ProductsBarcodes")]
    public class IikoProductBarcode
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", CanBeNull = false)]
        public Guid ProductId { get; set; }

        [Column(DbType = "NVarChar(1000)", CanBeNull = true)]
        public string Barcode { get; set; }
    }

    /// <summary>
    /// Mapping of the ProductGroups table. ParentId links to another group, and
    /// GetProductViewModelList follows that link at most two levels up.
    /// </summary>
    [Table(Name = "ProductGroups")]
    public class IikoProductGroup
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", CanBeNull = false)]
        public Guid Id { get; set; }

        [Column(CanBeNull = false)]
        public bool Deleted { get; set; }

        [Column(DbType = "NVarChar(1000)", CanBeNull = true)]
        public string NameValue { get; set; }

        [Column(DbType = "UniqueIdentifier NULL", CanBeNull = true)]
        public Guid? ParentId { get; set; }

        [Column(CanBeNull = false)]
        public bool? IsVisibleInCurrentDepartment { get; set; }
    }

    /// <summary>
    /// Pair returned by GetUnits: the id of a measuring unit entity and the text of its code
    /// element.
    /// </summary>
    public class UnitModel
    {
        [Column]
        public Guid Id { get; set; }
        [Column]
        public string Code { get; set; }
    }
}
