/*
 * Builds and keeps a local table of classifier records for a POS product list by asking a remote
 * classifier service about each product's code and storing the answers through DraftMXIKDbManager.
 * Update checks whether the stored records are fresh enough. If not, it reads products from the
 * configured POS source, queries each code over HTTPS, reduces every JSON answer to a package
 * code, a permission flag and a unit through Parse, and bulk-inserts the results. Get looks a
 * single code up in the stored records and downloads and inserts it on a miss. The static
 * draftMXIKs list is shared by every path as an in-memory copy of the table.
 */
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using NorbeRex.iiko.db;
using NorbeRex.Models;
using NorbeRex.MXIKService;
using NorbeRex.Properties;
using NorbeRex.rkeeper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace NorbeRex.MXIK
{
    internal class RozlivMXIKHelper
    {
        /// <summary>
        /// In-memory copy of the full table as last read or extended; null means it has not been
        /// loaded or has been reset so the next GetItems reloads it.
        /// </summary>
        private static List<DraftMXIKModel>? draftMXIKs;
        /// <summary>
        /// True only while Update is inside its bulk download; it is set and cleared around that
        /// call and nothing else touches it here.
        /// </summary>
        public static bool UpdateProcessStarted = false;
        /// <summary>
        /// Query template whose three placeholders are filled by string replacement: tin from
        /// settings, terminalId from the fiscal terminal info, mxikCode per product.
        /// </summary>
        private const string url = "https://tasnif.soliq.uz/api/cl-api/integration-mxik/get/information?page=0&size=25&mxikCode={mxikCode}&type=1&terminalId={terminalId}&tin={tin}&lang=uz";

        /// <summary>
        /// Reloads the table from the database on every call. The cache always receives the full
        /// list, even when the caller gets the filtered one.
        /// </summary>
        public static List<DraftMXIKModel> GetItems(bool all = false)
        {
            try
            {
                draftMXIKs = DraftMXIKDbManager.List();
                if (all)
                {
                    return draftMXIKs;
                }
                // Without all, only records that received a package code are returned, so entries
                // stored with a null package code are hidden here but still found by Get.
                return draftMXIKs.Where(w => !string.IsNullOrEmpty(w.PackageCode)).ToList();
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper GetItems List error");
            }
            // On a database error the previously cached full list is returned unfiltered, or an
            // empty list if nothing was ever loaded.
            return draftMXIKs ?? new List<DraftMXIKModel>();
        }

        /// <summary>
        /// Searches the full list, including records without a package code, so a stored miss is
        /// not downloaded again. The pc argument is only used when the code is absent and must be
        /// fetched.
        /// </summary>
        public static DraftMXIKModel? Get(string mxikCode, string pc)
        {
            DraftMXIKModel? find = GetItems(true).Where(w => w.MXIKCode == mxikCode).FirstOrDefault();
            if (find == null)
            {
                // Blocks the calling thread until the single-code download and insert finish; the
                // result is null when the service gives nothing usable.
                find = DownloadAsync(mxikCode, pc).GetAwaiter().GetResult();
            }
            return find;
        }

        /// <summary>
        /// With update false the download is skipped when the table is fresh. With update true the
        /// download always runs, provided the POS returns at least one product.
        /// </summary>
        public async Task Update(bool update = false)
        {
            List<ProductModel>? productList = GetProductList();
            if (productList == null || productList.Count == 0)
            {
                return;
            }

            bool actual = false;
            try
            {
                // Midnight today minus one hour, i.e. 23:00 yesterday. A newest UpdateAt of 23:30
                // yesterday counts as fresh, while one of 22:00 yesterday does not.
                var compDate = DateTime.Today.AddHours(-1);
                if (!update)
                {
                    // Called for its side effect: it refreshes draftMXIKs with the full table,
                    // which the freshness check below reads.
                    GetItems();
                    if (draftMXIKs != null && draftMXIKs.Count > 0)
                    {                        
                        if (draftMXIKs.Max(m => m.UpdateAt) >= compDate)
                        {
                            actual = true;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper MXIKActual error");
            }

            // An error during the freshness check leaves actual false, so a failed check leads to
            // a full download.
            if (!actual)
            {
                Logger.Info("RozlivMXIKHelper update started");
                UpdateProcessStarted = true;
                await DownloadAsync(productList);
                UpdateProcessStarted = false;
                Logger.Info("RozlivMXIKHelper update finished");
            }
        }

        private List<ProductModel>? GetProductList()
        {
            List<ProductModel>? productModelList = null;
            try
            {

                // The "localhost" mode yields an empty list, which makes Update return without
                // downloading anything.
                if (AppSettings.Default.POSSystem == "localhost")
                {
                    return new List<ProductModel>();
                }

                // Any POS setting other than "localhost" and "iiko" is treated as r_keeper. A
                // thrown error leaves the result null, which Update also treats as nothing to do.
                if (AppSettings.Default.POSSystem == "iiko")
                {
                    productModelList = new IIKODataStorage().GetProductModelList();
                }
                else
                {
                    productModelList = RkeeperDataManager.GetProductModelList();
                }
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper GetMXIKList error");
            }
            return productModelList;
        }

        /// <summary>
        /// Queries the service once per product that has a SPIC code and collects only answers
        /// whose Parse result carries a permission flag. It pushes one combined error notice if any
        /// request failed. It returns true when there was nothing to query, the insert result when
        /// something was collected, and false when nothing was collected.
        /// </summary>
        private async Task<bool> DownloadAsync(List<ProductModel> productList)
        {
            string terminalid = MyHttpService.Info.TerminalID;

            StringBuilder sbError = new StringBuilder();
            productList = productList.Where(w => !string.IsNullOrEmpty(w.SPIC)).ToList();
            if (productList.Count == 0)
            {
                return true;
            }

            List<DraftMXIKModel> items = new List<DraftMXIKModel>();
            try
            {
                // These are process-wide settings that force TLS 1.2 for this and every later
                // connection; the handler below forces it for this client as well.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                HttpClientHandler clientHandler = new HttpClientHandler();
                clientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                int errorCount = 0;
                using (HttpClient client = new HttpClient(clientHandler))
                {
                    // Tin and terminal ID are the same for every product, so they are substituted
                    // once and only mxikCode changes inside the loop.
                    string terminalUrl = url.Replace("{tin}", AppSettings.Default.INN)
                                     .Replace("{terminalId}", terminalid);
                    Logger.Info("RozlivMXIKHelper DownloadFileAsync url:" + terminalUrl);
                    foreach (var item in productList)
                    {
                        string productUrl = terminalUrl.Replace("{mxikCode}", item.SPIC);
                        try
                        {
                            var response = await client.GetAsync(productUrl);
                            response.EnsureSuccessStatusCode();
                            string resultStr = await response.Content.ReadAsStringAsync();

                            Logger.Info("RozlivMXIKHelper DownloadFileAsync name:" + item.ProductName + ", SPIC:" + item.SPIC + ", result:" + resultStr);

                            // The product's own package code is passed so Parse can pick a unit
                            // name when the service lists no millilitre package.
                            var res = Parse(resultStr, item.PackageCode);
                            if (res.Permitted != null)
                            {
                                items.Add(new DraftMXIKModel
                                {
                                    ProductId = item.Id,
                                    MXIKCode = item.SPIC,
                                    PackageCode = res.PackageCode,
                                    Permitted = res.Permitted.Value,
                                    Unit = res.UnitName
                                });
                            }
                            // Any request that completes resets the failure streak, even when its
                            // answer was not usable.
                            errorCount = 0;
                        }
                        catch (Exception exp)
                        {
                            // Failures only count while nothing has been collected. Once one item
                            // is in hand, later failures are logged but never stop the loop.
                            if (items.Count == 0)
                            {
                                errorCount++;
                            }
                            sbError.Append(exp.Message);
                            Logger.Error(exp, "RozlivMXIKHelper DownloadFileAsync error productUrl:" + productUrl + ".");
                        }
                        // Six consecutive failures before any usable answer end the loop. For
                        // example, if the first six products all throw, the seventh is never
                        // queried.
                        if (errorCount > 5)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper DownloadFileAsync error");
            }
            if (sbError.Length > 0)
            {
                PushService.PushError("Проверка разлив: ошибка при получении данных с tasnif.soliq.uz", sbError.ToString());
            }
            if (items.Count > 0)
            {
                bool dbResult = Insert(items);
                // After a successful insert the cache is cleared and reloaded, so it reflects the
                // database values rather than the objects built here.
                if (dbResult)
                {
                    draftMXIKs = null;
                    GetItems();
                }
                return dbResult;
            }
            return false;
        }

        /// <summary>
        /// Single-code variant used by Get. It returns null for an empty code or an unusable
        /// answer, and otherwise returns the new record whether or not storing it succeeded.
        /// </summary>
        private static async Task<DraftMXIKModel?> DownloadAsync(string mxikCode, string pc)
        {
            string terminalid = MyHttpService.Info.TerminalID;

            StringBuilder sbError = new StringBuilder();
            if (string.IsNullOrEmpty(mxikCode))
            {
                return null;
            }

            DraftMXIKModel? item = null;
            try
            {
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                HttpClientHandler clientHandler = new HttpClientHandler();
                clientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                using (HttpClient client = new HttpClient(clientHandler))
                {
                    string productUrl = url.Replace("{tin}", AppSettings.Default.INN)
                                     .Replace("{terminalId}", terminalid)
                                     .Replace("{mxikCode}", mxikCode);
                    Logger.Info("RozlivMXIKHelper DownloadFileAsync productUrl:" + productUrl);
                    try
                    {
                        var response = await client.GetAsync(productUrl);
                        response.EnsureSuccessStatusCode();
                        string resultStr = await response.Content.ReadAsStringAsync();

                        Logger.Info("RozlivMXIKHelper DownloadFileAsync name:product" + ", SPIC:" + mxikCode + ", result:" + resultStr);

                        var res = Parse(resultStr, pc);
                        if (res.Permitted != null)
                        {
                            // Records fetched this way are not tied to a POS product, so they are
                            // stored under the literal id "product".
                            item = new DraftMXIKModel
                            {
                                ProductId = "product",
                                MXIKCode = mxikCode,
                                PackageCode = res.PackageCode,
                                Permitted = res.Permitted.Value,
                                Unit = res.UnitName
                            };
                        }
                    }
                    catch (Exception exp)
                    {
                        sbError.Append(exp.Message);
                        Logger.Error(exp, "RozlivMXIKHelper DownloadFileAsync error productUrl:" + productUrl + ".");
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper DownloadFileAsync error");
            }

            if (item != null)
            {
                try
                {
                    // On a successful insert the record is appended to the cache instead of
                    // reloading it, so the cached copy keeps the values built here.
                    if (Insert(item))
                    {
                        if (draftMXIKs == null)
                        {
                            draftMXIKs = new List<DraftMXIKModel>();
                        }
                        draftMXIKs.Add(item);
                    }
                }
                catch (Exception exp)
                {
                    Logger.Error(exp, "RozlivMXIKHelper DownloadFileAsync Insert error");
                    // The cache is reset and reloaded from the database so it matches the table
                    // after a failed store.
                    draftMXIKs = null;
                    GetItems();
                }
                return item;
            }
            return item;
        }

        /// <summary>
        /// Reads only the first data entry. When that entry has a package named "millilitr", its
        /// code and name are returned. Otherwise the package code is null and the unit name comes
        /// from the package whose code equals pc. For example, packages [{code "A", nameLat
        /// "dona"}] with pc "A" give (null, permitted, "dona"). Any failure, or a response with no
        /// packages, gives three nulls, which callers treat as unusable.
        /// </summary>
        private static (string? PackageCode, bool? Permitted, string? UnitName) Parse(string resultStr, string pc)
        {
            try
            {
                var markingResult = JsonConvert.DeserializeObject<MarkingMXIKResultModel>(resultStr);
                if (markingResult != null)
                {
                    // A response with success false is logged and falls through to the all-null
                    // result.
                    if (!markingResult.success)
                    {
                        Logger.Error("RozlivMXIKHelper Parse error result:" + resultStr);
                    }
                    else if (markingResult.data != null && markingResult.data.Count > 0)
                    {
                        if (markingResult.data[0].packages != null && markingResult.data[0].packages.Count > 0)
                        {
                            string? unitName = null;
                            var floatItem = markingResult.data[0].packages.Where(w => w.nameLat == "millilitr").FirstOrDefault();
                            if (floatItem != null)
                            {
                                unitName = floatItem.nameLat;
                            }
                            else
                            {
                                unitName = markingResult.data[0].packages.Where(w => w.code == pc).Select(s => s.nameLat).FirstOrDefault();
                            }

                            // Permitted comes from the top-level response field, not from the
                            // package, and with no explicit value in the JSON it deserializes as
                            // false.
                            return (floatItem?.code, markingResult.permitted, unitName);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper Parse error");
            }
            return (null, null, null);
        }


        /// <summary>
        /// Converts a database exception into false after logging it, so callers branch on the
        /// result instead of catching.
        /// </summary>
        private static bool Insert(List<DraftMXIKModel> mxiks)
        {
            try
            {
                DraftMXIKDbManager.Insert(mxiks);
                return true;
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper Insert error");
                return false;
            }
        }

        private static bool Insert(DraftMXIKModel mxik)
        {
            try
            {
                DraftMXIKDbManager.Insert(mxik);
                return true;
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "RozlivMXIKHelper Insert error");
                return false;
            }
        }

        /// <summary>
        /// Lower-case property names match the JSON field names of the service's response, which
        /// Newtonsoft binds by name.
        /// </summary>
        private class MarkingMXIKResultModel
        {
            public bool success { get; set; }
            public int code { get; set; }
            public string? reason { get; set; }
            public List<MarkingMXIKModel>? data { get; set; }
            public bool permitted { get; set; }

            public class MarkingMXIKModel
            {
                public List<PackageModel>? packages { get; set; }
            }

            public class PackageModel
            {
                public string? code { get; set; }
                public string? nameLat { get; set; }
            }
        }
    }
}
