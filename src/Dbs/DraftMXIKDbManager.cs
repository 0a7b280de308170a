/*
 * Keeps a local SQLite table of draft product codes keyed by ProductId, with the file path taken
 * from application settings. CreateDbIfNotExists must run first, because the insert and list
 * methods assume the DRAFT_MXIK table exists. Each method opens and disposes its own connection,
 * so calls share no connection state. The bulk Insert replaces the whole table inside one
 * transaction, the single Insert adds one row without a transaction, and List reads every row back
 * into DraftMXIKModel objects.
 */
using NorbeRex.Models;
using NorbeRex.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace NorbeRex.Dbs
{
    /// <summary>
    /// Manage SQlite database. Create, Create tables, Add items, Add bulk items, Get items
    /// </summary>
    internal class DraftMXIKDbManager
    {
        /// <summary>
        /// Built on each access, so a changed DraftMXIKDbPath setting applies to the next
        /// connection opened.
        /// </summary>
        private static string connectionString => $@"Data Source={AppSettings.Default.DraftMXIKDbPath};Version=3;";

        /// <summary>
        /// Creates the empty database file only when it is missing, then always makes sure the
        /// table exists; an existing file is left untouched.
        /// </summary>
        public static void CreateDbIfNotExists()
        {
            if (!File.Exists(AppSettings.Default.DraftMXIKDbPath))
            {
                SQLiteConnection.CreateFile(AppSettings.Default.DraftMXIKDbPath);
            }
            CreateTableIfNotExists();
        }

        /// <summary>
        /// Create table if not exists.
        /// </summary>
        public static void CreateTableIfNotExists()
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // IF NOT EXISTS lets this run on every start without error. The column order
                    // here is the order List reads by index.
                    command.CommandText = "CREATE TABLE IF NOT EXISTS DRAFT_MXIK (ProductId TEXT PRIMARY KEY, MXIKCode TEXT, PackageCode TEXT, Permitted INTEGER NOT NULL, Unit TEXT, UpdateAt TEXT NOT NULL)";

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Remove all items and insert new items
        /// </summary>
        /// <param name="items"></param>
        public static void Insert(IEnumerable<DraftMXIKModel> items)
        {
            // Read once, so every row written by this call gets the same UpdateAt text.
            DateTime now = DateTime.Now;
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // The delete and all inserts share one transaction. If any insert throws, Commit
                // is never reached, disposal rolls the work back, and the old rows remain.
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    //Remove all
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // Empties the table first, which also removes rows added by the
                        // single-item Insert.
                        command.CommandText = "DELETE FROM DRAFT_MXIK";
                        command.Parameters.Add("@UpdateAt", DbType.DateTime2);
                        command.Parameters["@UpdateAt"].Value = now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        command.ExecuteNonQuery();
                    }

                    //Insert new items
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO DRAFT_MXIK (ProductId,MXIKCode,PackageCode,Permitted,Unit,UpdateAt) VALUES (@ProductId, @MXIKCode, @PackageCode,@Permitted,@Unit,@UpdateAt)";
                        // The parameters are created once and only their values change for each
                        // row, so one command serves the whole loop.
                        command.Parameters.Add("@ProductId", DbType.String);
                        command.Parameters.Add("@MXIKCode", DbType.String);
                        command.Parameters.Add("@PackageCode", DbType.String);
                        command.Parameters.Add("@Permitted", DbType.Int32);
                        command.Parameters.Add("@Unit", DbType.String);
                        command.Parameters.Add("@UpdateAt", DbType.DateTime2);

                        // An empty sequence leaves the table empty after the commit. Two items
                        // with the same ProductId break the PRIMARY KEY, so the whole replacement
                        // is rolled back.
                        foreach (var item in items)
                        {
                            command.Parameters["@ProductId"].Value = item.ProductId;
                            command.Parameters["@MXIKCode"].Value = item.MXIKCode;
                            command.Parameters["@PackageCode"].Value = item.PackageCode;
                            // Stored as 1 or 0, and List maps only 1 back to true.
                            command.Parameters["@Permitted"].Value = item.Permitted ? 1 : 0;
                            command.Parameters["@Unit"].Value = item.Unit;
                            command.Parameters["@UpdateAt"].Value = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            command.ExecuteNonQuery();
                        }
                    }

                    // Other connections see none of these changes until this commit.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Keep old items and insert new item
        /// </summary>
        /// <param name="item"></param>
        public static void Insert(DraftMXIKModel item)
        {
            // Runs without a transaction. A ProductId already in the table breaks the PRIMARY KEY,
            // so the call throws instead of replacing the row.
            DateTime now = DateTime.Now;
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                //Insert new item
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO DRAFT_MXIK (ProductId,MXIKCode,PackageCode,Permitted,Unit,UpdateAt) VALUES (@ProductId, @MXIKCode, @PackageCode,@Permitted,@Unit,@UpdateAt)";
                    command.Parameters.Add("@ProductId", DbType.String);
                    command.Parameters.Add("@MXIKCode", DbType.String);
                    command.Parameters.Add("@PackageCode", DbType.String);
                    command.Parameters.Add("@Permitted", DbType.Int32);
                    command.Parameters.Add("@Unit", DbType.String);
                    command.Parameters.Add("@UpdateAt", DbType.DateTime2);

                    command.Parameters["@ProductId"].Value = item.ProductId;
                    command.Parameters["@MXIKCode"].Value = item.MXIKCode;
                    command.Parameters["@PackageCode"].Value = item.PackageCode;
                    command.Parameters["@Permitted"].Value = item.Permitted ? 1 : 0;
                    command.Parameters["@Unit"].Value = item.Unit;
                    command.Parameters["@UpdateAt"].Value = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns every row; an empty table gives an empty list, never null.
        /// </summary>
        public static List<DraftMXIKModel> List()
        {
            List<DraftMXIKModel> list = new List<DraftMXIKModel>();

            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT * FROM DRAFT_MXIK";

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            //Read Item
                            while (reader.Read())
                            {
                                try
                                {
                                    // Columns are read by position, which matches the CREATE TABLE
                                    // order because the query selects *.
                                    string productId = reader.GetString(0);
                                    string mxikCode = reader.GetString(1);
                                    // PackageCode and Unit are nullable columns, so DBNull becomes
                                    // null here.
                                    string packageCode = reader.GetValue(2) == DBNull.Value ? null : reader.GetString(2);
                                    int permitted = reader.GetInt32(3);
                                    string unit = reader.GetValue(4) == DBNull.Value ? null : reader.GetString(4);
                                    // UpdateAt is stored as text, and GetDateTime converts it back
                                    // to a DateTime.
                                    DateTime updateAt = reader.GetDateTime(5);
                                    // Permitted is true only when the stored value is 1, matching
                                    // the 1 or 0 that the inserts write.
                                    var item = new DraftMXIKModel { ProductId = productId, MXIKCode = mxikCode, PackageCode = packageCode, Permitted = permitted == 1, Unit = unit, UpdateAt = updateAt };

                                    list.Add(item);
                                }
                                catch (Exception)
                                {
                                    // Any read error ends the listing and reaches the caller, so
                                    // no partial list is returned.
                                    throw;
                                }
                            }
                        }
                    }
                }
            }

            return list;
        }
    }
}
