/*
 * Looks up fiscal QR-code URLs for a batch of order GUIDs in a local SQLite file whose path comes
 * from AppSettings. GetFiscalInfo reads the FiscalizedOrders table at LocalFiscalDbPath, and
 * GetFiscalInfoOld reads the transactions table at FiscalDbPath. Both build a parameterized IN
 * list, fill a DataTable, and turn each row that has a non-empty URL into a FiscalInfoModel with
 * the braces removed from the GUID. Neither method throws: a missing setting, a missing file or
 * any error is logged and returns the list collected so far, often empty.
 */
using NorbeRex.Properties;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System;

namespace NorbeRex.Helpers
{
    public class FiscalRepository
    {
        /// <summary>
        /// Matching ignores case and braces. Each order becomes two parameters, its bare uppercased
        /// form and the same form in braces, and both are compared against UPPER(OrderId). Returned
        /// GUIDs keep the database's letter case with only the braces removed, so callers comparing
        /// them to their input should ignore case.
        /// </summary>
        public static List<FiscalInfoModel> GetFiscalInfo(List<string> orders)
        {
            var fiscalInfos = new List<FiscalInfoModel>();

            try
            {
                // A blank path, a missing file or an extension other than .db (in any case)
                // returns an empty list without opening SQLite.
                if (!string.IsNullOrWhiteSpace(AppSettings.Default.LocalFiscalDbPath))
                {
                    var localFile = new FileInfo(AppSettings.Default.LocalFiscalDbPath);
                    if (localFile.Exists && localFile.Extension.ToLower() == ".db")
                    {
                        var orderString = new StringBuilder();
                        var parameters = new List<SQLiteParameter>();
                        int i = 0;
                        // For example, [" {ab-1} ", "cd-2"] yields "@raw0,@braced0,@raw1,@braced1"
                        // with the values "AB-1", "{AB-1}", "CD-2" and "{CD-2}". Only the
                        // placeholder names are put into the SQL text. A null entry throws and
                        // ends in the outer catch.
                        foreach (string order in orders)
                        {
                            // Clean input: remove surrounding curly braces
                            var cleanedOrder = order.Trim().Trim('{', '}').ToUpper();
                            // Support both raw GUID and braced GUID
                            orderString.Append($"@raw{i}"); // match 13e3cd3d-...
                            orderString.Append($",@braced{i}"); // match {13e3cd3d-...}
                            parameters.Add(new SQLiteParameter($"@raw{i}", cleanedOrder));
                            parameters.Add(new SQLiteParameter($"@braced{i}", "{" + cleanedOrder + "}"));
                            // The comma separates one order's pair from the next and is skipped
                            // after the last pair.
                            if (i < orders.Count - 1)
                            {
                                orderString.Append(",");
                            }

                            i++;
                        }
                        var connectionString = $"Data Source={AppSettings.Default.LocalFiscalDbPath};Version=3;New=False;Compress=True;";
                        // The NOTNULL test lets non-null empty URLs through, and the loop below
                        // drops them.
                        var comStr = $@"SELECT OrderId, QRCodeURL FROM FiscalizedOrders 
                    WHERE UPPER(OrderId) in ({orderString}) AND (QRCodeURL NOTNULL or QRCodeURL <> '')";
                        var orderIds = string.Join(",", orders);

                        // The ids are logged as passed in, not normalized, once before the query
                        // and once after it with the row count.
                        Logger.Log($"GetFiscalInfo orderId: {orderIds}", LogLevel.Information);
                        using (var cnn = new SQLiteConnection(connectionString))
                        {
                            try
                            {
                                cnn.Open();

                                using (var cmd = new SQLiteCommand(comStr, cnn))
                                {
                                    cmd.Parameters.AddRange(parameters.ToArray());
                                    // Every matching row is loaded before any model is built, so a
                                    // failing query adds nothing to the result.
                                    var adapter = new SQLiteDataAdapter(cmd);
                                    var tbl = new DataTable();
                                    adapter.Fill(tbl);

                                    Logger.Log($"GetFiscalInfo orderId: {orderIds}, count: {tbl.Rows.Count}", LogLevel.Information);
                                    if (tbl.Rows.Count > 0)
                                    {
                                        foreach (DataRow fiscalRow in tbl.Rows)
                                        {
                                            // Both columns must be non-null and non-empty. Braces
                                            // are removed from the stored id, so "{AB-1}" and
                                            // "AB-1" both come back as "AB-1".
                                            if (fiscalRow["OrderId"] != DBNull.Value && fiscalRow["QRCodeURL"] != DBNull.Value)
                                            {
                                                string fiscalUrl = fiscalRow["QRCodeURL"].ToString();
                                                var orderId = fiscalRow["OrderId"].ToString();
                                                if (!string.IsNullOrEmpty(fiscalUrl) && !string.IsNullOrEmpty(orderId))
                                                {
                                                    orderId = orderId.Replace("{", "").Replace("}", "");
                                                    var item = new FiscalInfoModel
                                                    {
                                                        OrderGuid = orderId,
                                                        FiscalUrl = fiscalUrl
                                                    };
                                                    fiscalInfos.Add(item);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex1)
                            {
                                // Query and mapping errors are logged as "error 1" and swallowed,
                                // and rows already added stay in the list. Setup errors, such as a
                                // null order, reach the outer catch as "error 2".
                                Logger.Error("FiscalRepository.GetFiscalInfo error 1", ex1);
                            }
                            finally
                            {
                                cnn.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                Logger.Error("FiscalRepository.GetFiscalInfo error 2", ex2);
            }

            return fiscalInfos;
        }

        /// <summary>
        /// Each id is wrapped in braces only when it doesn't already start with '{'. It is not
        /// trimmed or uppercased, so it must match the stored order_guid exactly; for example,
        /// "ab-1" is searched as "{ab-1}". A blank path returns before anything else runs.
        /// </summary>
        public static List<FiscalInfoModel> GetFiscalInfoOld(List<string> orders)
        {
            var fiscalInfos = new List<FiscalInfoModel>();

            try
            {
                if (string.IsNullOrWhiteSpace(AppSettings.Default.FiscalDbPath))
                {
                    return fiscalInfos;
                }
                var file = new FileInfo(AppSettings.Default.FiscalDbPath);
                if (file.Exists && file.Extension.ToLower() == ".db")
                {
                    var orderString = new StringBuilder();
                    var parameters = new List<SQLiteParameter>();
                    int i = 0;
                    foreach (string order in orders)
                    {
                        bool startsWith = order.StartsWith("{");
                        orderString.Append($"@order{i}");
                        parameters.Add(new SQLiteParameter($"@order{i}", !startsWith ? "{" + order + "}" : order));
                        if (i < orders.Count - 1)
                        {
                            orderString.Append(",");
                        }

                        i++;
                    }
                    var connectionString = $"Data Source={AppSettings.Default.FiscalDbPath};Version=3;New=False;Compress=True;";
                    var comStr = $@"SELECT * FROM transactions 
                    WHERE order_guid in ({orderString}) AND (qrcode_url NOTNULL or qrcode_url <> '')";
                    var orderIds = string.Join(",", orders);

                    Logger.Log($"GetFiscalInfo orderId: {orderIds}", LogLevel.Information);
                    using (var cnn = new SQLiteConnection(connectionString))
                    {
                        try
                        {
                            cnn.Open();
                            
                            using (var cmd = new SQLiteCommand(comStr, cnn))
                            {
                                cmd.Parameters.AddRange(parameters.ToArray());
                                var adapter = new SQLiteDataAdapter(cmd);
                                var tbl = new DataTable();
                                adapter.Fill(tbl);

                                Logger.Log($"GetFiscalInfo orderId: {orderIds}, count: {tbl.Rows.Count}", LogLevel.Information);
                                if (tbl.Rows.Count > 0)
                                {
                                    foreach (DataRow fiscalRow in tbl.Rows)
                                    {
                                        // Applies the same non-null, non-empty filter and brace
                                        // removal as GetFiscalInfo.
                                        if (fiscalRow["order_guid"] != DBNull.Value && fiscalRow["qrcode_url"] != DBNull.Value)
                                        {
                                            string fiscalUrl = fiscalRow["qrcode_url"].ToString();
                                            var orderId = fiscalRow["order_guid"].ToString();
                                            if (!string.IsNullOrEmpty(fiscalUrl) && !string.IsNullOrEmpty(orderId))
                                            {
                                                orderId = orderId.Replace("{", "").Replace("}", "");
                                                var item = new FiscalInfoModel
                                                {
                                                    OrderGuid = orderId,
                                                    FiscalUrl = fiscalUrl
                                                };
                                                fiscalInfos.Add(item);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            // Errors use the same log messages as GetFiscalInfo, so the log lines
                            // alone don't show which lookup failed.
                            Logger.Error("FiscalRepository.GetFiscalInfo error 1", ex1);
                        }
                        finally
                        {
                            cnn.Close();
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                Logger.Error("FiscalRepository.GetFiscalInfo error 2", ex2);
            }

            return fiscalInfos;
        }
    }
}
