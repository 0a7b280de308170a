/*
 * Builds a small entities.db by hand in a fresh application-data folder and checks what
 * IIKODataStorage reads from it. The checks cover the marked products for labels, the products
 * sold in the draught unit, and the failure when no database exists. Products refer to groups by
 * ParentId and to barcodes in ProductsBarcodes. They refer to code and unit entities stored as XML
 * in the Entities table. A few rows also go into the program's own products database through
 * ProductsDbManager.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using NorbeRex.Dbs;
using NorbeRex.iiko.db;
using NorbeRex.Properties;
using Xunit;

namespace NorbeRex.Tests
{
    public class IIKODataStorageTests
    {
        const string UnitType = "Resto.CashServer.Data.Entities.CashServerEntities.MeasuringUnit";
        /// <summary>
        /// Fresh GUIDs on each run name every product, group, code entity and unit.
        /// </summary>
        static readonly Guid Beer = Guid.NewGuid(), Water = Guid.NewGuid(), Kvass = Guid.NewGuid(), Old = Guid.NewGuid(),
            Drinks = Guid.NewGuid(), Bar = Guid.NewGuid(), MarkedCode = Guid.NewGuid(), PlainCode = Guid.NewGuid(),
            Litre = Guid.NewGuid(), Piece = Guid.NewGuid();

        /// <summary>Points ApplicationData at a fresh folder; returns the folder where iiko keeps entities.db.</summary>
        static string EntitiesDir()
        {
            // Setting XDG_CONFIG_HOME makes GetFolderPath(ApplicationData) resolve under the reset
            // folder on platforms where .NET reads that variable.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestEnvironment.Reset().FiscalDbPath);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko\\CashServer\\EntitiesStorage\\Entities");
        }

        static void MakeEntitiesDb()
        {
            var dir = EntitiesDir();
            Directory.CreateDirectory(dir);
            using var conn = new SQLiteConnection($"Data Source={Path.Combine(dir, "entities.db")};Version=3;");
            conn.Open();
            void Exec(string sql, params object[] values)
            {
                using var cmd = new SQLiteCommand(sql, conn);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] is Guid g ? g.ToString("D").ToUpperInvariant() : values[i]);
                cmd.ExecuteNonQuery();
            }
            // Only the columns the storage reads are created. UzFiscalCode holds the SPIC and the
            // package code joined by //.
            Exec(@"CREATE TABLE Products (Id TEXT, NameValue TEXT, Deleted INTEGER, ParentId TEXT, UzFiscalCode TEXT, UnitWeight NUMERIC,
                     OuterEconomicActivityNomenclatureCode TEXT, MeasuringUnit TEXT);
                   CREATE TABLE ProductGroups (Id TEXT, NameValue TEXT, ParentId TEXT);
                   CREATE TABLE ProductsBarcodes (ProductId TEXT, Barcode TEXT);
                   CREATE TABLE Entities (Id TEXT, Xml TEXT, Type TEXT);");
            const string product = "INSERT INTO Products VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)";
            // Beer is marked through its code entity and sits in a group that has a parent. Water
            // has no code entity. Kvass's code is unmarked. Old is deleted but otherwise looks
            // like a marked litre product.
            Exec(product, Beer, "Пиво", 0, Drinks, "111//222", 0.5, MarkedCode, Litre);
            Exec(product, Water, "Вода", 0, null, "333//444", 1, null, Piece);
            Exec(product, Kvass, "Квас", 0, null, "555//666", 1, PlainCode, Litre);
            Exec(product, Old, "Старое", 1, null, "333//444", 1, MarkedCode, Litre);
            Exec("INSERT INTO ProductGroups VALUES (@p0, 'Напитки', @p1), (@p1, 'Бар', NULL)", Drinks, Bar);
            Exec("INSERT INTO ProductsBarcodes VALUES (@p0, '4780001'), (@p0, '4780002'), (@p1, '4780003'), (@p2, '4780004')", Beer, Water, Kvass);
            const string entity = "INSERT INTO Entities VALUES (@p0, @p1, @p2)";
            Exec(entity, MarkedCode, "<r><isMarked>true</isMarked></r>", "Code");
            Exec(entity, PlainCode, "<r><isMarked>false</isMarked></r>", "Code");
            Exec(entity, Litre, "<r><code>л</code></r>", UnitType);
            Exec(entity, Piece, "<r><code>шт</code></r>", UnitType);
            // In the label test Water, which has no marked code entity, appears and Kvass does
            // not, in line with the third argument given here.
            ProductsDbManager.InsertSingle("333", new List<string> { "444" }, 1, 1);
            ProductsDbManager.InsertSingle("555", new List<string> { "666" }, 0, 1);
        }

        [Fact]
        public void LabelProductListHoldsMarkedProductsWithGroupsAndBarcodes()
        {
            MakeEntitiesDb();
            using var storage = new IIKODataStorage();
            var products = storage.GetProductViewModelList().OrderBy(p => p.ProductName).ToList();

            Assert.Equal(new[] { "Вода", "Пиво" }, products.Select(p => p.ProductName));
            var (water, beer) = (products[0], products[1]);
            // UnitWeight 0.5 reads back as 500, the stored weight times a thousand.
            Assert.Equal((Beer.ToString(), "Напитки", "Бар", "111", "222", 500m), (beer.Id, beer.Group, beer.ParentGroup, beer.SPIC, beer.PackageCode, beer.UnitWeight));
            Assert.Equal(new[] { "4780001", "4780002" }, beer.Barcodes.OrderBy(b => b));
            // Water has no ParentId, so both group fields are null.
            Assert.Equal((null, null, "333", "444"), (water.Group, water.ParentGroup, water.SPIC, water.PackageCode));
            Assert.Equal(new[] { "4780003" }, water.Barcodes);
        }

        [Fact]
        public void DraftProductListHoldsTheDraughtUnitsProducts()
        {
            MakeEntitiesDb();
            // The unit code picks Litre. Old uses it too but is deleted, so only Kvass and Beer
            // come back.
            Settings.Default.RozlivUnitCode = "л";
            using var storage = new IIKODataStorage();
            var products = storage.GetProductModelList().OrderBy(p => p.ProductName).ToList();

            Assert.Equal(new[] { (Kvass.ToString(), "Квас", "555", "666"), (Beer.ToString(), "Пиво", "111", "222") },
                products.Select(p => (p.Id, p.ProductName, p.SPIC, p.PackageCode)));
        }

        [Fact]
        public void WithoutADatabaseFileTheStorageCannotBeMade()
        {
            // Only the folder is set up and no database is made, so the constructor throws
            // FileNotFoundException.
            EntitiesDir();
            Assert.Throws<FileNotFoundException>(() => new IIKODataStorage());
        }
    }
}
