/*
 * Keeps a local SQLite log of fiscalized receipts and their QR payment data in one table,
 * FiscalizedOrders, keyed by OrderId, IsRefund and Sum. Startup is expected to call
 * CreateDbIfNotExists, which creates the file and table and adds the ReceiptExternalId column when
 * it is absent; every other method relies on that table being there. Each method opens and
 * disposes its own connection, so the database file is the only state the methods share.
 * InsertRahmatQR, Insert and UpdateEmptyFields write rows, and the readers map rows back to models
 * with the same column-to-property rules. Rows from InsertRahmatQR sit at Sum 0 with no Method,
 * and several readers filter them out through a Method IS NOT NULL condition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using NorbeRex.Models;

namespace NorbeRex.Dbs
{
    /// <summary>
    /// Менеджер локальной SQLite-БД с логом фискализированных чеков.
    /// Файл БД хранится по пути <see cref="Properties.AppSettings.Default.LocalFiscalDbPath"/>.
    /// Записи идентифицируются составным ключом (OrderId, IsRefund, Sum).
    /// </summary>
    internal class FiscalDbManager
    {
        /// <summary>Строка подключения </summary>
        private static string connectionString => $"Data Source={Properties.AppSettings.Default.LocalFiscalDbPath};Version=3;";

        /// <summary>
        /// Вызывается при старте приложения. Гарантирует наличие файла и таблицы.
        /// </summary>
        public static void CreateDbIfNotExists()
        {
            // A missing file is created first, and the table step runs in every case, so an
            // existing file that has no table yet still gets one.
            if (!File.Exists(Properties.AppSettings.Default.LocalFiscalDbPath))
            {
                // CreateFile writes an empty database file; the table itself is created by the
                // call below.
                SQLiteConnection.CreateFile(Properties.AppSettings.Default.LocalFiscalDbPath);
            }
            CreateTableIfNotExists();
        }

        /// <summary>
        /// Runs three steps on one connection: create the table if absent, read its column list,
        /// then add ReceiptExternalId if that column is missing. Once the column exists, calling
        /// this again changes nothing.
        /// </summary>
        public static void CreateTableIfNotExists()
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(conn))
                {
                    // IF NOT EXISTS makes this statement do nothing when the table is already
                    // there, even if its columns differ from this list. The composite primary key
                    // is what every INSERT OR REPLACE in this class resolves conflicts against,
                    // and only the three key columns and IsSended are declared NOT NULL.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS FiscalizedOrders (
                                                Method              TEXT,
                                                AppletVersion       TEXT,
                                                TerminalId          TEXT,
                                                ReceiptSeq          TEXT,
                                                FiscalSign          TEXT,
                                                DateTime            TEXT,
                                                QRCodeURL           TEXT,
                                                QRPaymentProvider   INTEGER,
                                                Phone               TEXT,
                                                QRPaymentID         TEXT,
                                                OrderId             TEXT    NOT NULL,
                                                IsRefund            INTEGER NOT NULL,
                                                Sum                 NUMERIC NOT NULL,
                                                QRReceiptUUID       TEXT,
                                                ReceiptExternalId   TEXT,
                                                Json                TEXT,
                                                IsSended            INTEGER NOT NULL,
                                                PRIMARY KEY (OrderId, IsRefund, Sum)
                                            );";
                    cmd.ExecuteNonQuery();
                    
                    var columns = new HashSet<string>();
                    using (var pragmaCmd = new SQLiteCommand("PRAGMA table_info(FiscalizedOrders);", conn))
                    using (var pragmaReader = pragmaCmd.ExecuteReader())
                    {
                        while (pragmaReader.Read())
                        {
                            columns.Add(pragmaReader["name"] as string);
                        }
                    }

                    // Any exception raised by the ALTER is caught and dropped, so this method
                    // returns normally whether or not the column was added.
                    try
                    {
                        // This check is needed because CREATE TABLE IF NOT EXISTS leaves an
                        // existing table unchanged. A table without this column would otherwise
                        // stay without it, and every reader that asks the row for
                        // ReceiptExternalId by name would fail.
                        if (!columns.Contains("ReceiptExternalId"))
                        {
                            using (var cmdAlter = new SQLiteCommand("ALTER TABLE FiscalizedOrders ADD COLUMN ReceiptExternalId TEXT;", conn))
                            {
                                cmdAlter.ExecuteNonQuery();
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Сохранение данных Rahmat QR.
        /// Записывается по ключу (OrderId, IsRefund=0, Sum=0).
        /// </summary>
        public static void InsertRahmatQR(Models.RahmatQRPayment payment)
        {
            // A null payment or an empty OrderId writes nothing, since OrderId is part of the
            // primary key and is declared NOT NULL.
            if (payment == null || string.IsNullOrEmpty(payment.OrderId)) return;
            using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                conn.Open();
                // The row is pinned to key (OrderId, 0, 0) with IsSended 0 and Method left NULL.
                // INSERT OR REPLACE removes any row already at that key, so a second call for the
                // same order overwrites the first, and every column not listed here ends up NULL.
                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
                                            INSERT OR REPLACE INTO FiscalizedOrders (
                                                OrderId, IsRefund, Sum, QRReceiptUUID, QRPaymentID, QRPaymentProvider, Phone, IsSended
                                            ) VALUES (
                                                @OrderId, 0, 0, @QRReceiptUUID, @QRPaymentID, @QRPaymentProvider, @Phone, 0
                                            );", conn))
                {
                    cmd.Parameters.AddWithValue("@OrderId", payment.OrderId);
                    // Null strings are bound as DBNull so these columns hold SQL NULL; the same
                    // rule applies to QRPaymentID and Phone below.
                    cmd.Parameters.AddWithValue("@QRReceiptUUID", (object)payment.QRReceiptUUID ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@QRPaymentID", (object)payment.QRPaymentID ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@QRPaymentProvider", payment.QRPaymentProvider);
                    cmd.Parameters.AddWithValue("@Phone", (object)payment.Phone ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the QR fields for an order, or null when orderId is empty or no row matches. The
        /// filter is OrderId with IsRefund 0 and any Sum, so a non-refund fiscal row for the same
        /// order qualifies as well. With no ORDER BY, the first row SQLite returns is the one used.
        /// </summary>
        public static Models.RahmatQRPayment GetRahmatQRByOrderId(string orderId)
        {
            if (string.IsNullOrEmpty(orderId)) return null;
            using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"SELECT OrderId, QRReceiptUUID, QRPaymentID, QRPaymentProvider, Phone
                      FROM FiscalizedOrders
                      WHERE OrderId = @OrderId AND IsRefund = 0;", conn))
                {
                    cmd.Parameters.AddWithValue("@OrderId", orderId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A NULL QRPaymentProvider is read as 0 here, while the fiscal-record
                            // readers in this class turn it into null.
                            return new Models.RahmatQRPayment
                            {
                                OrderId = reader["OrderId"] as string,
                                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                                QRPaymentID = reader["QRPaymentID"] as string,
                                QRPaymentProvider = reader["QRPaymentProvider"] != DBNull.Value ? Convert.ToInt32(reader["QRPaymentProvider"]) : 0,
                                Phone = reader["Phone"] as string
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes only the QR row at key (OrderId, 0, 0). Fiscal rows for the same order that
        /// carry another Sum, and all refund rows, remain in place.
        /// </summary>
        public static void DeleteRahmatQRByOrderId(string orderId)
        {
            if (string.IsNullOrEmpty(orderId)) return;
            using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand(
                    "DELETE FROM FiscalizedOrders WHERE OrderId = @OrderId AND IsRefund = 0 AND Sum = 0;", conn))
                {
                    cmd.Parameters.AddWithValue("@OrderId", orderId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Вставить запись о фискализированном чеке (INSERT OR REPLACE — заменяет по PK).
        /// </summary>
        public static void Insert(FiscalizedOrder order)
        {
            // Writes all seventeen columns, and INSERT OR REPLACE replaces the whole row at the
            // same key. For example, inserting a non-refund order with Sum 0 removes the QR row
            // that InsertRahmatQR wrote for that order, and the QR columns then hold only what
            // this order carries.
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
INSERT OR REPLACE INTO FiscalizedOrders (
    Method, AppletVersion, TerminalId, ReceiptSeq, FiscalSign, DateTime, QRCodeURL,
    QRPaymentProvider, Phone, QRPaymentID, OrderId, IsRefund, Sum,
    QRReceiptUUID, ReceiptExternalId, Json, IsSended
) VALUES (
    @Method, @AppletVersion, @TerminalId, @ReceiptSeq, @FiscalSign, @DateTime, @QRCodeURL,
    @QRPaymentProvider, @Phone, @QRPaymentID, @OrderId, @IsRefund, @Sum,
    @QRReceiptUUID, @ReceiptExternalId, @Json, @IsSended
);", conn))
                {
                    cmd.Parameters.AddWithValue("@Method", order.Method);
                    cmd.Parameters.AddWithValue("@AppletVersion", order.AppletVersion);
                    cmd.Parameters.AddWithValue("@TerminalId", order.TerminalId);
                    cmd.Parameters.AddWithValue("@ReceiptSeq", order.ReceiptSeq);
                    cmd.Parameters.AddWithValue("@FiscalSign", order.FiscalSign);
                    // DateTime is stored as TEXT. The by-date reader and every DESC ordering in
                    // this class compare it as a string, so the layout of this value decides what
                    // those queries find and in what order.
                    cmd.Parameters.AddWithValue("@DateTime", order.DateTime);
                    cmd.Parameters.AddWithValue("@QRCodeURL", order.QRCodeURL);
                    // QRPaymentProvider and ReceiptExternalId become SQL NULL when null. The two
                    // booleans are bound as 1 or 0 to fit the INTEGER columns and the 1/0 filters
                    // that the readers use.
                    cmd.Parameters.AddWithValue("@QRPaymentProvider", (object?)order.QRPaymentProvider ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Phone", order.Phone);
                    cmd.Parameters.AddWithValue("@QRPaymentID", order.QRPaymentID);
                    cmd.Parameters.AddWithValue("@OrderId", order.OrderId);
                    cmd.Parameters.AddWithValue("@IsRefund", order.IsRefund ? 1 : 0);
                    // Sum is part of the key, so the same order stored again with a different Sum
                    // creates a separate row instead of replacing the old one.
                    cmd.Parameters.AddWithValue("@Sum", order.Sum);
                    cmd.Parameters.AddWithValue("@QRReceiptUUID", order.QRReceiptUUID);
                    cmd.Parameters.AddWithValue("@ReceiptExternalId", (object?)order.ReceiptExternalId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Json", order.Json);
                    cmd.Parameters.AddWithValue("@IsSended", order.IsSended ? 1 : 0);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Получить запись по составному ключу (OrderId, IsRefund, Sum).
        /// </summary>
        public static FiscalizedOrder? GetFiscalizedOrder(string orderId, bool isRefund, decimal sum)
        {
            // Exact key lookup: since the three values form the primary key, at most one row can
            // match, and null is returned when none does. For example, (A, false, 0) finds the QR
            // row written by InsertRahmatQR, with Method null in the result.
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
SELECT *
FROM FiscalizedOrders
WHERE OrderId = @OrderId AND IsRefund = @IsRefund AND Sum = @Sum;", conn))
                {
                    cmd.Parameters.AddWithValue("@OrderId", orderId);
                    cmd.Parameters.AddWithValue("@IsRefund", isRefund ? 1 : 0);
                    // The stored Sum must equal this value; a row saved with any other Sum is not
                    // found by this overload.
                    cmd.Parameters.AddWithValue("@Sum", sum);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Text columns that hold NULL come back as null through as string.
                            // IsRefund and IsSended turn 0 into false and any other number into
                            // true, and Sum is converted to decimal.
                            return new FiscalizedOrder
                            {
                                Method = reader["Method"] as string,
                                AppletVersion = reader["AppletVersion"] as string,
                                TerminalId = reader["TerminalId"] as string,
                                ReceiptSeq = reader["ReceiptSeq"] as string,
                                FiscalSign = reader["FiscalSign"] as string,
                                DateTime = reader["DateTime"] as string,
                                QRCodeURL = reader["QRCodeURL"] as string,
                                QRPaymentProvider = reader["QRPaymentProvider"] == DBNull.Value ? null : Convert.ToInt32(reader["QRPaymentProvider"]),
                                Phone = reader["Phone"] as string,
                                QRPaymentID = reader["QRPaymentID"] as string,
                                OrderId = reader["OrderId"] as string,
                                IsRefund = Convert.ToBoolean(reader["IsRefund"]),
                                Sum = Convert.ToDecimal(reader["Sum"]),
                                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                                ReceiptExternalId = reader["ReceiptExternalId"] as string,
                                Json = reader["Json"] as string,
                                IsSended = Convert.ToBoolean(reader["IsSended"])
                            };
                        }
                    }
                }
            }
            return null;
        }



        /// <summary>
        /// Получить запись по OrderId и IsRefund без учета суммы. Игнорирует записи RahmatQR начальных состояний.
        /// </summary>
        public static FiscalizedOrder? GetFiscalizedOrder(string orderId, bool isRefund = false)
        {
            // Unlike the keyed overload, Sum is not part of this filter. When several rows share
            // the same OrderId and IsRefund, the first row SQLite returns is used, because there
            // is no ORDER BY to choose among them.
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                // Method IS NOT NULL drops the rows that InsertRahmatQR writes, because that
                // method never sets Method.
                using (var cmd = new SQLiteCommand(@"SELECT *
                                        FROM FiscalizedOrders
                                        WHERE OrderId = @OrderId AND IsRefund = @IsRefund AND Method IS NOT NULL;", conn))
                {
                    cmd.Parameters.AddWithValue("@OrderId", orderId);
                    cmd.Parameters.AddWithValue("@IsRefund", isRefund ? 1 : 0);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new FiscalizedOrder
                            {
                                Method = reader["Method"] as string,
                                AppletVersion = reader["AppletVersion"] as string,
                                TerminalId = reader["TerminalId"] as string,
                                ReceiptSeq = reader["ReceiptSeq"] as string,
                                FiscalSign = reader["FiscalSign"] as string,
                                DateTime = reader["DateTime"] as string,
                                QRCodeURL = reader["QRCodeURL"] as string,
                                QRPaymentProvider = reader["QRPaymentProvider"] == DBNull.Value ? null : Convert.ToInt32(reader["QRPaymentProvider"]),
                                Phone = reader["Phone"] as string,
                                QRPaymentID = reader["QRPaymentID"] as string,
                                OrderId = reader["OrderId"] as string,
                                IsRefund = Convert.ToBoolean(reader["IsRefund"]),
                                Sum = Convert.ToDecimal(reader["Sum"]),
                                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                                ReceiptExternalId = reader["ReceiptExternalId"] as string,
                                Json = reader["Json"] as string,
                                IsSended = Convert.ToBoolean(reader["IsSended"])
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Получить существующие записи кэша рефанда для набора OrderId одним SQL-запросом.
        /// </summary>
        public static Dictionary<string, FiscalizedOrder> GetRefundsByOrderIds(IList<string> orderIds)
        {
            // The dictionary compares keys without regard to case, so callers can look up an order
            // id in any casing.
            var result = new Dictionary<string, FiscalizedOrder>(StringComparer.OrdinalIgnoreCase);
            // Null or empty input returns the empty dictionary without opening a connection, which
            // also keeps an empty IN list out of the SQL.
            if (orderIds == null || orderIds.Count == 0)
                return result;

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                // Builds one placeholder per id; for example, three ids give "@id0,@id1,@id2". The
                // ids are bound as parameters and are never spliced into the SQL text.
                var paramNames = string.Join(",", System.Linq.Enumerable.Select(orderIds, (_, i) => $"@id{i}"));

                using (var cmd = new SQLiteCommand("SELECT * FROM FiscalizedOrders WHERE IsRefund = 1 AND OrderId IN (" + paramNames + ");", conn))
                {
                    // Parameter i binds orderIds[i], so the values match the names built above by
                    // position. A duplicate id only repeats a value inside the IN list.
                    for (int i = 0; i < orderIds.Count; i++)
                        cmd.Parameters.AddWithValue($"@id{i}", orderIds[i]);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var order = MapOrder(reader);
                            // When an order has several refund rows, for instance with different
                            // Sum values, only the first one read is kept.
                            if (!result.ContainsKey(order.OrderId))
                                result[order.OrderId] = order;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Проверить по ReceiptExternalId наличие хотя бы одной записи.
        /// </summary>
        public static bool ExistsByReceiptExternalId(string receiptExternalId)
        {
            // Counts every row with this ReceiptExternalId, whether refund, fiscal or QR-only, and
            // any count above zero gives true.
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT COUNT(1) FROM FiscalizedOrders WHERE ReceiptExternalId = @ReceiptExternalId;", conn))
                {
                    cmd.Parameters.AddWithValue("@ReceiptExternalId", receiptExternalId);
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Получить все записи о фискализированных чеках по ReceiptExternalId.
        /// </summary>
        public static List<FiscalizedOrder> GetByReceiptExternalId(string receiptExternalId)
        {
            var result = new List<FiscalizedOrder>();
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                // Every matching row is returned, without the Method filter used by other readers.
                // DateTime is TEXT, so DESC sorts by string comparison, which follows time order
                // only while all values share one layout.
                using (var cmd = new SQLiteCommand("SELECT * FROM FiscalizedOrders WHERE ReceiptExternalId = @ReceiptExternalId ORDER BY DateTime DESC;", conn))
                {
                    cmd.Parameters.AddWithValue("@ReceiptExternalId", receiptExternalId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new FiscalizedOrder
                            {
                                Method = reader["Method"] as string,
                                AppletVersion = reader["AppletVersion"] as string,
                                TerminalId = reader["TerminalId"] as string,
                                ReceiptSeq = reader["ReceiptSeq"] as string,
                                FiscalSign = reader["FiscalSign"] as string,
                                DateTime = reader["DateTime"] as string,
                                QRCodeURL = reader["QRCodeURL"] as string,
                                QRPaymentProvider = reader["QRPaymentProvider"] == DBNull.Value ? null : Convert.ToInt32(reader["QRPaymentProvider"]),
                                Phone = reader["Phone"] as string,
                                QRPaymentID = reader["QRPaymentID"] as string,
                                OrderId = reader["OrderId"] as string,
                                IsRefund = Convert.ToBoolean(reader["IsRefund"]),
                                Sum = Convert.ToDecimal(reader["Sum"]),
                                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                                ReceiptExternalId = reader["ReceiptExternalId"] as string,
                                Json = reader["Json"] as string,
                                IsSended = Convert.ToBoolean(reader["IsSended"])
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Обновить только пустые поля в записи, не перезаписывая уже заполненные данные.
        /// </summary>
        public static void UpdateEmptyFields(FiscalizedOrder existing, FiscalizedOrder newOrder)
        {
            // Builds the SET list field by field. A column is set only when existing holds no
            // value and newOrder holds one, where no value means null or "" for strings, null for
            // QRPaymentProvider and 0 for Sum. OrderId, IsRefund and IsSended are never changed
            // here.
            var setClauses = new List<string>();

            // Maps each placeholder used in setClauses to its value; both collections grow
            // together, so every placeholder in the SQL has a binding.
            var parameters = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(existing.Method) && !string.IsNullOrEmpty(newOrder.Method))
            {
                setClauses.Add("Method = @Method");
                parameters["@Method"] = newOrder.Method;
            }
            if (string.IsNullOrEmpty(existing.AppletVersion) && !string.IsNullOrEmpty(newOrder.AppletVersion))
            {
                setClauses.Add("AppletVersion = @AppletVersion");
                parameters["@AppletVersion"] = newOrder.AppletVersion;
            }
            if (string.IsNullOrEmpty(existing.TerminalId) && !string.IsNullOrEmpty(newOrder.TerminalId))
            {
                setClauses.Add("TerminalId = @TerminalId");
                parameters["@TerminalId"] = newOrder.TerminalId;
            }
            if (string.IsNullOrEmpty(existing.ReceiptSeq) && !string.IsNullOrEmpty(newOrder.ReceiptSeq))
            {
                setClauses.Add("ReceiptSeq = @ReceiptSeq");
                parameters["@ReceiptSeq"] = newOrder.ReceiptSeq;
            }
            if (string.IsNullOrEmpty(existing.FiscalSign) && !string.IsNullOrEmpty(newOrder.FiscalSign))
            {
                setClauses.Add("FiscalSign = @FiscalSign");
                parameters["@FiscalSign"] = newOrder.FiscalSign;
            }
            if (string.IsNullOrEmpty(existing.DateTime) && !string.IsNullOrEmpty(newOrder.DateTime))
            {
                setClauses.Add("DateTime = @DateTime");
                parameters["@DateTime"] = newOrder.DateTime;
            }
            if (string.IsNullOrEmpty(existing.QRCodeURL) && !string.IsNullOrEmpty(newOrder.QRCodeURL))
            {
                setClauses.Add("QRCodeURL = @QRCodeURL");
                parameters["@QRCodeURL"] = newOrder.QRCodeURL;
            }
            // QRPaymentProvider uses a null test instead of the string check, so a stored 0 counts
            // as a filled value and is kept.
            if (existing.QRPaymentProvider == null && newOrder.QRPaymentProvider != null)
            {
                setClauses.Add("QRPaymentProvider = @QRPaymentProvider");
                parameters["@QRPaymentProvider"] = newOrder.QRPaymentProvider;
            }
            if (string.IsNullOrEmpty(existing.Phone) && !string.IsNullOrEmpty(newOrder.Phone))
            {
                setClauses.Add("Phone = @Phone");
                parameters["@Phone"] = newOrder.Phone;
            }
            if (string.IsNullOrEmpty(existing.QRPaymentID) && !string.IsNullOrEmpty(newOrder.QRPaymentID))
            {
                setClauses.Add("QRPaymentID = @QRPaymentID");
                parameters["@QRPaymentID"] = newOrder.QRPaymentID;
            }
            if (string.IsNullOrEmpty(existing.QRReceiptUUID) && !string.IsNullOrEmpty(newOrder.QRReceiptUUID))
            {
                setClauses.Add("QRReceiptUUID = @QRReceiptUUID");
                parameters["@QRReceiptUUID"] = newOrder.QRReceiptUUID;
            }
            // Sum is a key column, so the new value goes through @NewSum while @Sum in the WHERE
            // clause keeps the old value. Example: existing (A, false, 0) with newOrder.Sum 150
            // gives SET Sum = 150 WHERE Sum = 0, which moves the row to key (A, false, 150). If a
            // row already holds that key, SQLite rejects the update with a constraint error.
            if (existing.Sum == 0 && newOrder.Sum != 0)
            {
                setClauses.Add("Sum = @NewSum");
                parameters["@NewSum"] = newOrder.Sum;
            }
            if (string.IsNullOrEmpty(existing.ReceiptExternalId) && !string.IsNullOrEmpty(newOrder.ReceiptExternalId))
            {
                setClauses.Add("ReceiptExternalId = @ReceiptExternalId");
                parameters["@ReceiptExternalId"] = newOrder.ReceiptExternalId;
            }
            if (string.IsNullOrEmpty(existing.Json) && !string.IsNullOrEmpty(newOrder.Json))
            {
                setClauses.Add("Json = @Json");
                parameters["@Json"] = newOrder.Json;
            }
            // When there is nothing to fill, no connection is opened at all.
            if (setClauses.Count == 0) return;

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                // Only column names from the fixed clauses above are placed into the SQL text;
                // every value goes through a parameter.
                using (var cmd = new SQLiteCommand(
                    $@"UPDATE FiscalizedOrders SET {string.Join(", ", setClauses)}
WHERE OrderId = @OrderId AND IsRefund = @IsRefund AND Sum = @Sum;", conn))
                {
                    foreach (var param in parameters)
                    {
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                    }
                    // The row is located by the key of existing as it was read. existing must
                    // therefore carry the OrderId, IsRefund and Sum currently stored, or no row is
                    // updated and nothing reports it.
                    cmd.Parameters.AddWithValue("@OrderId", existing.OrderId);
                    cmd.Parameters.AddWithValue("@IsRefund", existing.IsRefund ? 1 : 0);
                    cmd.Parameters.AddWithValue("@Sum", existing.Sum);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Получить все фискализированные чеки.
        /// </summary>
        public static List<FiscalizedOrder> GetFiscalizedOrders()
        {
            // Returns every fiscal row, refunds included, in no set order; QR-only rows are left
            // out by the Method filter.
            var orders = new List<FiscalizedOrder>();

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"SELECT * FROM FiscalizedOrders WHERE Method IS NOT NULL", conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            orders.Add(new FiscalizedOrder
                            {
                                Method = reader["Method"] as string,
                                AppletVersion = reader["AppletVersion"] as string,
                                TerminalId = reader["TerminalId"] as string,
                                ReceiptSeq = reader["ReceiptSeq"] as string,
                                FiscalSign = reader["FiscalSign"] as string,
                                DateTime = reader["DateTime"] as string,
                                QRCodeURL = reader["QRCodeURL"] as string,
                                QRPaymentProvider = reader["QRPaymentProvider"] == DBNull.Value ? null : Convert.ToInt32(reader["QRPaymentProvider"]),
                                Phone = reader["Phone"] as string,
                                QRPaymentID = reader["QRPaymentID"] as string,
                                OrderId = reader["OrderId"] as string,
                                IsRefund = Convert.ToBoolean(reader["IsRefund"]),
                                Sum = Convert.ToDecimal(reader["Sum"]),
                                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                                ReceiptExternalId = reader["ReceiptExternalId"] as string,
                                Json = reader["Json"] as string,
                                IsSended = Convert.ToBoolean(reader["IsSended"])
                            });
                        }
                    }
                }
            }

            return orders;
        }

        /// <summary>
        /// Получить все фискализированные чеки за указанную дату (по префиксу даты в DateTime).
        /// </summary>
        public static List<FiscalizedOrder> GetFiscalizedOrdersByDate(DateTime date)
        {
            var orders = new List<FiscalizedOrder>();
            // Only year, month and day of date are used, giving an eight-character prefix; the
            // time of day is ignored.
            string datePrefix = date.ToString("yyyyMMdd");

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                // Сравниваем первые 8 символов DateTime, превращённые из YYYY-MM-DD или
                // YYYY-MM-DDTHH:MM:SSZ в YYYYMMDD. Делаем это в SQL через SUBSTR/REPLACE.
                using (var cmd = new SQLiteCommand(
                    "SELECT * FROM FiscalizedOrders " +
                    "WHERE SUBSTR(REPLACE(DateTime, '-', ''), 1, 8) = @DatePrefix " +
                    "ORDER BY DateTime DESC", conn))
                {
                    // There is no Method filter here, but rows with a NULL DateTime never match.
                    // The QR rows from InsertRahmatQR leave DateTime unset, so they drop out
                    // anyway. A stored DateTime whose first eight characters after removing
                    // hyphens are not year, month and day will not match.
                    cmd.Parameters.AddWithValue("@DatePrefix", datePrefix);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            orders.Add(new FiscalizedOrder
                            {
                                Method = reader["Method"] as string,
                                AppletVersion = reader["AppletVersion"] as string,
                                TerminalId = reader["TerminalId"] as string,
                                ReceiptSeq = reader["ReceiptSeq"] as string,
                                FiscalSign = reader["FiscalSign"] as string,
                                DateTime = reader["DateTime"] as string,
                                QRCodeURL = reader["QRCodeURL"] as string,
                                QRPaymentProvider = reader["QRPaymentProvider"] == DBNull.Value ? null : Convert.ToInt32(reader["QRPaymentProvider"]),
                                Phone = reader["Phone"] as string,
                                QRPaymentID = reader["QRPaymentID"] as string,
                                OrderId = reader["OrderId"] as string,
                                IsRefund = Convert.ToBoolean(reader["IsRefund"]),
                                Sum = Convert.ToDecimal(reader["Sum"]),
                                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                                ReceiptExternalId = reader["ReceiptExternalId"] as string,
                                Json = reader["Json"] as string,
                                IsSended = Convert.ToBoolean(reader["IsSended"])
                            });
                        }
                    }
                }
            }

            return orders;
        }

        /// <summary>
        /// Получить записи чеков с пагинацией для UI. Поиск по ReceiptExternalId.
        /// </summary>
        public static (List<FiscalizedOrder> Items, int TotalCount) GetPaginatedOrders(int page, int pageSize, string receiptExternalId = null)
        {
            var items = new List<FiscalizedOrder>();
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                // With a search term, page and pageSize are ignored and every row with that
                // ReceiptExternalId is returned, QR-only rows included.
                if (!string.IsNullOrEmpty(receiptExternalId))
                {
                    using (var cmd = new SQLiteCommand("SELECT * FROM FiscalizedOrders WHERE ReceiptExternalId = @ReceiptExternalId ORDER BY DateTime DESC;", conn))
                    {
                        cmd.Parameters.AddWithValue("@ReceiptExternalId", receiptExternalId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(MapOrder(reader));
                            }
                        }
                    }
                    // TotalCount equals the list's own size in this branch, because the search
                    // result is not split into pages.
                    return (items, items.Count);
                }

                // Clamping rules: a pageSize above 100 becomes 100, a pageSize below 1 becomes 20,
                // and a page below 1 becomes 1.
                if (pageSize > 100) pageSize = 100;
                if (pageSize < 1) pageSize = 20;
                if (page < 1) page = 1;

                int totalCount;
                // The count uses the same Method filter as the page query, so TotalCount covers
                // exactly the rows that paging can reach.
                using (var countCmd = new SQLiteCommand($"SELECT COUNT(*) FROM FiscalizedOrders WHERE Method IS NOT NULL", conn))
                {
                    totalCount = Convert.ToInt32(countCmd.ExecuteScalar());
                }

                // Example: page 3 with pageSize 20 gives offset 40, which returns rows 41 to 60 of
                // the DateTime-descending order. A page past the end returns an empty list
                // together with the full TotalCount.
                int offset = (page - 1) * pageSize;

                using (var cmd = new SQLiteCommand($@"SELECT * FROM FiscalizedOrders 
                                                      WHERE Method IS NOT NULL 
                                                      ORDER BY DateTime DESC 
                                                      LIMIT @Limit OFFSET @Offset", conn))
                {
                    cmd.Parameters.AddWithValue("@Limit", pageSize);
                    cmd.Parameters.AddWithValue("@Offset", offset);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(MapOrder(reader));
                        }
                    }
                }
                return (items, totalCount);
            }
        }

        /// <summary>
        /// Маппинг строки результата в FiscalizedOrder.
        /// </summary>
        private static FiscalizedOrder MapOrder(SQLiteDataReader reader)
        {
            // Shared row mapping used by GetRefundsByOrderIds and GetPaginatedOrders, with the
            // same rules as the inline initializers in the other readers, so a column change must
            // be made in each of those places. Each field is read by name, so the reader has to
            // come from a query that selects every column, as SELECT * does.
            return new FiscalizedOrder
            {
                Method = reader["Method"] as string,
                AppletVersion = reader["AppletVersion"] as string,
                TerminalId = reader["TerminalId"] as string,
                ReceiptSeq = reader["ReceiptSeq"] as string,
                FiscalSign = reader["FiscalSign"] as string,
                DateTime = reader["DateTime"] as string,
                QRCodeURL = reader["QRCodeURL"] as string,
                QRPaymentProvider = reader["QRPaymentProvider"] == DBNull.Value ? null : Convert.ToInt32(reader["QRPaymentProvider"]),
                Phone = reader["Phone"] as string,
                QRPaymentID = reader["QRPaymentID"] as string,
                OrderId = reader["OrderId"] as string,
                IsRefund = Convert.ToBoolean(reader["IsRefund"]),
                Sum = Convert.ToDecimal(reader["Sum"]),
                QRReceiptUUID = reader["QRReceiptUUID"] as string,
                ReceiptExternalId = reader["ReceiptExternalId"] as string,
                Json = reader["Json"] as string,
                IsSended = Convert.ToBoolean(reader["IsSended"])
            };
        }
    }
}
