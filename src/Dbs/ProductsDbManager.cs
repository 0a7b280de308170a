/*
 * Keeps a local SQLite table of product classification codes, with their package codes, marking
 * and cash-sale flags, and the day each row was stored, and answers lookups against it. A full
 * list is written through InsertAndCleanup, which stamps every row with today's date and drops
 * older days. Rows whose flags arrive as NULL are later listed by
 * GetAllDistinctUnprocessedMXIKCodes and filled in by UpdateProductsBatch. ProductsActual and
 * GetMXIKInfo read the newest date to judge freshness, and HasMXIK checks one code and package
 * against the same dates. Every method opens its own connection, so calls share nothing but the
 * database file.
 */
using NorbeRex.Helpers;
using NorbeRex.MXIK;
using NorbeRex.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace NorbeRex.Dbs
{
    /// <summary>
    /// Static helpers over the Products table. CreateDbIfNotExists must run before the other
    /// methods, because none of them creates the table.
    /// </summary>
    class ProductsDbManager
    {
        public const int InfoNullSentinel = -1;

        /// <summary>
        /// Re-read on every call, so a changed ProductsDbPath setting takes effect with the next
        /// connection opened.
        /// </summary>
        private static string connectionString => "Data Source=" + AppSettings.Default.ProductsDbPath + ";Version=3;";

        /// <summary>
        /// Creates an empty database file when none exists, then makes sure the table is there, so
        /// calling it repeatedly is harmless.
        /// </summary>
        public static void CreateDbIfNotExists()
        {
            if (!File.Exists(AppSettings.Default.ProductsDbPath))
                SQLiteConnection.CreateFile(AppSettings.Default.ProductsDbPath);

            CreateTableIfNotExists();
        }

        /// <summary>
        /// The key spans MXIKCode, PackageCode and UpdateAt, so the same code and package may
        /// appear once per stored day. UpdateAt holds "yyyy-MM-dd" text, which sorts and compares
        /// in date order.
        /// </summary>
        public static void CreateTableIfNotExists()
        {
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(conn);
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Products (
                        MXIKCode    TEXT NOT NULL,
                        PackageCode TEXT NOT NULL,
                        CASHSALE    INTEGER,
                        ISMARK      INTEGER,
                        UpdateAt    TEXT NOT NULL,
                        PRIMARY KEY(MXIKCode, PackageCode, UpdateAt))";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Treats the list as current when its newest row is no older than half of MXIKActualDay,
        /// using integer division. For example, 7 gives 3, so a row dated three days ago still
        /// counts; 0 or 1 gives 0, so only a row stored today passes. An empty table returns false.
        /// </summary>
        public static bool ProductsActual()
        {
            int active_days = AppSettings.Default.MXIKActualDay / 2;
            DateTime actual_date = active_days > 0
                ? DateTime.Today.AddDays(-active_days)
                : DateTime.Today;

            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT UpdateAt FROM Products ORDER BY UpdateAt DESC LIMIT 1";
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return false;
            return reader.GetDateTime(0) >= actual_date;
        }

        /// <summary>
        /// Replaces the stored list with items. The delete and all inserts share one transaction,
        /// so an exception before Commit leaves the previous list in place when the transaction is
        /// disposed.
        /// </summary>
        public static void InsertAndCleanup(IEnumerable<MXIKModel> items)
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();

            // Removes every row from days before today. Rows already stored today stay and are
            // overwritten by matching keys below.
            using (var delCmd = conn.CreateCommand())
            {
                delCmd.CommandText = "DELETE FROM Products WHERE UpdateAt < @today";
                delCmd.Parameters.AddWithValue("@today", today);
                delCmd.ExecuteNonQuery();
            }

            using (var insCmd = conn.CreateCommand())
            {
                insCmd.CommandText = @"INSERT OR REPLACE INTO Products (MXIKCode, PackageCode, CASHSALE, ISMARK, UpdateAt)
                                            VALUES (@MXIKCode, @PackageCode, @CASHSALE, @ISMARK, @UpdateAt)";
                // The parameters are declared once and only their values change per item. A null
                // CASHSALE or ISMARK is stored as NULL, which marks the row as unprocessed for the
                // two methods further down.
                insCmd.Parameters.Add("@MXIKCode", DbType.String);
                insCmd.Parameters.Add("@PackageCode", DbType.String);
                insCmd.Parameters.Add("@CASHSALE", DbType.Int32);
                insCmd.Parameters.Add("@ISMARK", DbType.Int32);
                insCmd.Parameters.Add("@UpdateAt", DbType.String);

                foreach (var item in items)
                {
                    insCmd.Parameters["@MXIKCode"].Value = item.MXIKCode;
                    insCmd.Parameters["@PackageCode"].Value = item.PackageCode;
                    insCmd.Parameters["@CASHSALE"].Value = item.CASHSALE.HasValue ? (object)item.CASHSALE.Value : DBNull.Value;
                    insCmd.Parameters["@ISMARK"].Value = item.ISMARK.HasValue ? (object)item.ISMARK.Value : DBNull.Value;
                    insCmd.Parameters["@UpdateAt"].Value = today;
                    insCmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
        }

        /// <summary>
        /// Adds one row per package code, all sharing the same flags and today's date, without
        /// deleting older rows. An empty list writes nothing but still commits.
        /// </summary>
        public static void InsertSingle(string mxikCode, List<string> packageCodes, int ismark, int cashSale)
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();

            using (var insCmd = conn.CreateCommand())
            {
                insCmd.CommandText = @"INSERT OR REPLACE INTO Products (MXIKCode, PackageCode, CASHSALE, ISMARK, UpdateAt)
                                            VALUES (@MXIKCode, @PackageCode, @CASHSALE, @ISMARK, @UpdateAt)";
                insCmd.Parameters.Add("@MXIKCode", DbType.String).Value = mxikCode;
                insCmd.Parameters.Add("@PackageCode", DbType.String);
                insCmd.Parameters.Add("@CASHSALE", DbType.Int32).Value = cashSale;
                insCmd.Parameters.Add("@ISMARK", DbType.Int32).Value = ismark;
                insCmd.Parameters.Add("@UpdateAt", DbType.String).Value = today;

                foreach (var pc in packageCodes)
                {
                    insCmd.Parameters["@PackageCode"].Value = pc;
                    insCmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
        }

        /// <summary>
        /// Lists codes that still lack a marking flag, each once even when several package rows or
        /// days hold it.
        /// </summary>
        public static List<string> GetAllDistinctUnprocessedMXIKCodes()
        {
            var list = new List<string>();
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT DISTINCT MXIKCode FROM Products WHERE ISMARK IS NULL";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(reader.GetString(0));
            }
            return list;
        }

        /// <summary>
        /// Sets both flags on every row of each code whose ISMARK is still NULL, across all package
        /// codes and dates. Rows that already hold a flag are left unchanged, and codes that are
        /// absent update nothing.
        /// </summary>
        public static void UpdateProductsBatch(Dictionary<string, (int Ismark, int CashSale)> updates)
        {
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE Products
                                                SET ISMARK = @ISMARK, CASHSALE = @CASHSALE
                                                WHERE MXIKCode = @MXIKCode AND ISMARK IS NULL";
                cmd.Parameters.Add("@ISMARK", DbType.Int32);
                cmd.Parameters.Add("@CASHSALE", DbType.Int32);
                cmd.Parameters.Add("@MXIKCode", DbType.String);

                foreach (var kvp in updates)
                {
                    cmd.Parameters["@ISMARK"].Value = kvp.Value.Ismark;
                    cmd.Parameters["@CASHSALE"].Value = kvp.Value.CashSale;
                    cmd.Parameters["@MXIKCode"].Value = kvp.Key;
                    cmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
        }

        /// <summary>
        /// Walks the code's rows from newest to oldest and stops at the first row that is older
        /// than MXIKActualDay days, reporting a missing current list, or at the first row whose
        /// package code matches. NULL flags are returned as 0. When packageCode is empty it takes
        /// the first row's package code, so the newest row is returned if it is current. If current
        /// rows exist but none match, an older row still ends the search with the stale-list
        /// message.
        /// </summary>
        public static (bool Exists, int Ismark, int CashSale, string ErrorMessage) HasMXIK(string mxik, string packageCode)
        {
            try
            {
                Logger.Info("ProductsDbManager -> HasMXIK start mxik:" + mxik + ", packageCode:" + packageCode);
                DateTime cutoff = DateTime.Today.AddDays(-AppSettings.Default.MXIKActualDay);
                using var conn = new SQLiteConnection(connectionString);
                conn.Open();
                using var cmd = new SQLiteCommand(conn);
                cmd.CommandText = "SELECT UpdateAt, PackageCode, ISMARK, CASHSALE FROM Products WHERE MXIKCode = @MXIKCode ORDER BY UpdateAt DESC";
                cmd.Parameters.AddWithValue("@MXIKCode", mxik);
                bool hasMxik;
                using (var reader = cmd.ExecuteReader())
                {
                    hasMxik = reader.HasRows;
                    while (reader.Read())
                    {
                        DateTime updateAt = reader.GetDateTime(0);
                        string pc = reader.GetString(1);
                        int ismark = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        int cashSale = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);

                        if (string.IsNullOrEmpty(packageCode))
                            packageCode = pc;

                        if (updateAt < cutoff)
                            return (false, 0, 0, $"В базе фискального модуля нет актуального списка ИКПУ. Дата записи {updateAt:dd.MM.yyyy}.");

                        if (packageCode == pc)
                            return (true, ismark, cashSale, null);
                    }
                }
                // Reached only when no row matched and none was out of date. The error text then
                // separates an unknown code from a known code without the requested package.
                if (!hasMxik)
                    return (false, 0, 0, $"В базе фискального модуля ИКПУ {mxik} не найден.");
                else if (!string.IsNullOrEmpty(packageCode))
                    return (false, 0, 0, $"В базе фискального модуля не найден код упаковки {packageCode} для ИКПУ {mxik}.");
                else
                    return (false, 0, 0, $"В базе фискального модуля ИКПУ {mxik} не найден.");
            }
            finally
            {
                // packageCode may have been replaced by a row's value above, so the end entry can
                // show a different package code than the start entry.
                Logger.Info("ProductsDbManager -> HasMXIK end mxik:" + mxik + ", packageCode:" + packageCode);
            }
        }

        /// <summary>
        /// MAX over the date text yields the newest stored day. On an empty table it is NULL, so
        /// the method returns null rather than an object with a zero count.
        /// </summary>
        public static ProductsInfo GetMXIKInfo()
        {
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT MAX(UpdateAt), COUNT(*) FROM Products";
            using var reader = cmd.ExecuteReader();
            if (reader.Read() && !reader.IsDBNull(0))
            {
                return new ProductsInfo()
                {
                    UpdateAt = reader.GetDateTime(0),
                    Count = reader.GetInt32(1)
                };
            }
            return null;
        }

        /// <summary>
        /// Codes flagged for marking, each listed once. Rows with a NULL or zero flag are left out.
        /// </summary>
        public static List<string> GetMarkList()
        {
            var result = new List<string>();
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT DISTINCT MXIKCode FROM Products WHERE ISMARK = 1";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(reader.GetString(0));
            return result;
        }
    }

    public class ProductsInfo
    {
        public DateTime UpdateAt { get; set; }
        public int Count { get; set; }
    }
}
