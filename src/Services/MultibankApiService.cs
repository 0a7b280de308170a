/*
 * Talks to the billing cloud through one shared HttpClient, reading URL, credentials and tokens
 * from AppSettings.Default. Every public request goes through SendAsync, which logs in when no
 * access token is stored, sends with a bearer token and, on a 401, refreshes or logs in again and
 * retries once. SignInAsync writes new tokens to the settings and to the cashbox row found by
 * server type, user name and password. Status and contragent answers are cached in settings and
 * that row, and a failed status call returns the cached status instead. Operations that fail to
 * send are queued with their serialized JSON and error text.
 */
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using NorbeRex.Models;
using NorbeRex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace NorbeRex.Services;

/// <summary>
/// Клиент облачного API Multibank (AppSettings.MultibankUrl): вход кассы, статус оплаты, контрагент и отправка операций.
/// Пути: POST auth/login, POST auth/refresh, GET cashbox/status, GET cashbox/contragent, POST cashbox/operations?method=...
/// </summary>
public static class MultibankApiService
{
    /// <summary>
    /// One client serves every call, sign-in included. A request longer than 30 seconds throws, and
    /// the catch blocks of the public methods turn that into a logged error or an error result.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private static AppSettings Settings => AppSettings.Default;

    /// <summary>
    /// Returns the whole status, not just the flag. Only a 2xx answer is stored in the cashbox row.
    /// A null response (sign-in failed), any other status code or an exception all fall through to
    /// the cached settings values at the end.
    /// </summary>
    public static async Task<CashboxStatusResponseModel> IsCashboxBlocked()
    {
        try
        {
            var response = await SendAsync(HttpMethod.Get, "cashbox/status");
            if (response != null && response.IsSuccessStatusCode)
            {
                // A body of JSON null gives a null status, so status.is_blocked throws and the
                // catch returns the cached values.
                var status = JsonConvert.DeserializeObject<CashboxStatusResponseModel>(await response.Content.ReadAsStringAsync());
                // The date only advances while the cashbox is unblocked. With is_blocked false the
                // current time is stored. With is_blocked true the stored
                // LastSuccessStatusDateTime is passed back unchanged, or null if no cashbox row
                // exists yet.
                MultibankDbManager.UpdateCashboxStatus(Settings.MultibankServerType, Settings.MultibankUserName, Settings.MultibankUserPassword,
                    status.is_blocked, status.is_blocked ? GetCashbox()?.LastSuccessStatusDateTime : DateTime.Now.ToString("G"));
                return status;
            }
            // A null response here means SendAsync could not get a token, so no status request was
            // sent.
            Logger.Warn($"MultibankApiService -> IsCashboxBlocked -> {response?.StatusCode.ToString() ?? "sign-in refused"}");
        }
        catch (Exception ex)
        {
            Logger.Error($"MultibankApiService -> IsCashboxBlocked -> Error: {ex}");
        }
        // Нет ответа: остаётся последний известный статус
        return new CashboxStatusResponseModel { is_blocked = Settings.MultibankIsCashboxBlocked, billing_info = Settings.MultibankCashboxBillingInfo };
    }

    public static async Task<ContragentsResponseModel> GetContragents(string tradepointId)
    {
        try
        {
            // An empty or null id sends no query parameter. Otherwise the id is escaped, so "tp 1"
            // becomes ?tradepoint_id=tp%201.
            var query = string.IsNullOrEmpty(tradepointId) ? "" : "?tradepoint_id=" + Uri.EscapeDataString(tradepointId);
            var response = await SendAsync(HttpMethod.Get, "cashbox/contragent" + query);
            if (response != null && response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // The raw body is cached and saved before it is deserialized. A body that fails to
                // parse is therefore still stored, and the exception then makes the method return
                // is_success false.
                Settings.MultibankContragentsInfo = json;
                Settings.Save();
                var cashbox = GetCashbox();
                // The JSON is written to the database only when a cashbox row exists for the
                // current credentials; with none, only the settings keep it.
                if (cashbox != null)
                {
                    cashbox.ContragentsInfoJson = json;
                    MultibankDbManager.Insert(cashbox);
                }
                // is_success is nullable, so an answer without that field deserializes with null
                // there, unlike the false of the failure result below.
                return JsonConvert.DeserializeObject<ContragentsResponseModel>(json);
            }
            Logger.Warn($"MultibankApiService -> GetContragents -> {response?.StatusCode.ToString() ?? "sign-in refused"}");
        }
        catch (Exception ex)
        {
            Logger.Error($"MultibankApiService -> GetContragents -> Error: {ex}");
        }
        return new ContragentsResponseModel { is_success = false };
    }

    /// <summary>Отправляет операцию; неотправленная ложится в очередь (multibank_queue.db) для MultibankQueueProcessor.</summary>
    public static async Task SendOperationsQueue(object info, string method)
    {
        try
        {
            // Camel-case naming turns ReceiptSum into receiptSum. For a MultibankReceipt only the
            // parsed app and items tokens travel as nested JSON, so ParseNestedJsonFields must
            // have run first, or both are sent as null.
            var json = JsonConvert.SerializeObject(info, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            var result = await SendOperationsQueueWithResult(json, method);
            // Every failure is queued, auth failures included. The queue holds exactly the body
            // string that was tried.
            if (!result.Success)
            {
                MultibankQueueDbManager.Insert(json, method, result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // SendOperationsQueueWithResult does not throw, so an exception here comes from
            // serialization or the queue insert, and the operation is then only logged, not
            // queued.
            Logger.Error($"MultibankApiService -> SendOperationsQueue -> {method} -> Error: {ex}");
        }
    }

    /// <summary>
    /// Takes JSON that is already serialized and returns a result instead of throwing. A null from
    /// SendAsync is reported as an auth error and a 2xx as success. Any other status, or any
    /// exception, becomes only an error message, with IsAuthError left false.
    /// </summary>
    public static async Task<SendOperationResult> SendOperationsQueueWithResult(string json, string method)
    {
        try
        {
            // The method name is escaped into the query, so a name with spaces or ampersands stays
            // one parameter.
            var response = await SendAsync(HttpMethod.Post, "cashbox/operations?method=" + Uri.EscapeDataString(method), json);
            if (response == null)
            {
                return new SendOperationResult { IsAuthError = true, ErrorMessage = "Multibank: sign-in refused" };
            }
            if (response.IsSuccessStatusCode)
            {
                return new SendOperationResult { Success = true };
            }
            // For example, a 422 answer with body {"error":"x"} gives the message Multibank: 422
            // {"error":"x"}.
            return new SendOperationResult { ErrorMessage = $"Multibank: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}" };
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and sign-in answers that fail to parse all land here,
            // without IsAuthError.
            return new SendOperationResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// The row is looked up by all three settings, so changing the server type, user name or
    /// password points at a different row, or at none.
    /// </summary>
    private static CashboxModel GetCashbox() =>
        MultibankDbManager.GetCashbox(Settings.MultibankServerType, Settings.MultibankUserName, Settings.MultibankUserPassword);

    // Запрос с токеном доступа; отказ в токене - обновить его (или войти заново) и повторить. null - вход не удался.
    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string json = null)
    {
        // With no stored token the login comes first, and if it is refused nothing is sent and
        // callers get null. Network errors inside SignInAsync are not caught here; they reach the
        // caller's catch.
        if (string.IsNullOrEmpty(Settings.MultibankAccessToken) && !await SignInAsync("auth/login", null))
        {
            return null;
        }
        // A new request message is built for each send. An HttpRequestMessage cannot be sent
        // twice, and the retry must carry the token just obtained.
        var response = await Client.SendAsync(CreateRequest(method, path, json));
        // Only 401 starts re-authentication; 403 and every other status go back to the caller
        // unchanged.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }
        // The refresh token is tried first, and a full login with user name and password only if
        // that is refused. The request is retried once, so a second 401 is returned as it is.
        if (!await SignInAsync("auth/refresh", new { refresh_token = Settings.MultibankRefreshToken }) && !await SignInAsync("auth/login", null))
        {
            return null;
        }
        return await Client.SendAsync(CreateRequest(method, path, json));
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string path, string json)
    {
        var request = new HttpRequestMessage(method, Settings.MultibankUrl.TrimEnd('/') + "/" + path);
        // The token is read when the request is built, which is why the retry after a sign-in
        // sends the new one.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.MultibankAccessToken);
        if (json != null)
        {
            // GET calls pass no JSON and so carry no body.
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        return request;
    }

    // Вход (body == null - по имени и паролю кассы) или обновление токенов; новые токены - в AppSettings и в строку кассы
    private static async Task<bool> SignInAsync(string path, object body)
    {
        // A null body means a login with the stored user name and password; the refresh caller
        // passes its own object.
        body = body ?? new { username = Settings.MultibankUserName, password = Settings.MultibankUserPassword };
        // Sign-in posts carry no Authorization header and go straight to the client, so they never
        // loop back into SendAsync.
        var response = await Client.PostAsync(Settings.MultibankUrl.TrimEnd('/') + "/" + path,
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        // A refused sign-in is logged with the numeric code, for example auth/refresh -> 401, and
        // reported as false. SendAsync then decides whether to try the full login.
        if (!response.IsSuccessStatusCode)
        {
            Logger.Warn($"MultibankApiService -> {path} -> {(int)response.StatusCode}");
            return false;
        }
        // A body that is not a JSON object throws here, before any token is stored. A missing
        // access_token stores null, so the next SendAsync finds an empty token and logs in again.
        var tokens = JObject.Parse(await response.Content.ReadAsStringAsync());
        Settings.MultibankAccessToken = (string)tokens["access_token"];
        Settings.MultibankRefreshToken = (string)tokens["refresh_token"];
        // Settings are saved before the database is touched, so the tokens are kept even if the
        // row write throws.
        Settings.Save();
        // The first successful sign-in for these credentials creates the row, with an empty Id
        // when the answer has no cashbox_id. Later sign-ins only replace the two tokens, so a
        // cashbox_id sent then is not used.
        if (GetCashbox() == null)
        {
            MultibankDbManager.Insert(new CashboxModel
            {
                Id = (string)tokens["cashbox_id"] ?? "",
                ServerType = Settings.MultibankServerType,
                Username = Settings.MultibankUserName,
                Password = Settings.MultibankUserPassword,
                AccessToken = Settings.MultibankAccessToken,
                RefreshToken = Settings.MultibankRefreshToken
            });
        }
        else
        {
            MultibankDbManager.UpdateCashboxToken(Settings.MultibankServerType, Settings.MultibankUserName, Settings.MultibankUserPassword,
                Settings.MultibankAccessToken, Settings.MultibankRefreshToken);
        }
        return true;
    }

    /// <summary>
    /// Property names match the JSON keys exactly, so reading them needs no naming settings.
    /// </summary>
    public class CashboxStatusResponseModel
    {
        public bool is_blocked { get; set; }
        public string billing_info { get; set; }
    }

    public class ContragentsResponseModel
    {
        /// <summary>
        /// Nullable, so a missing field can be told apart from false.
        /// </summary>
        public bool? is_success { get; set; }
        public string name { get; set; }
        public string mailbox_contragent_name { get; set; }
        public string tin_or_pinfl { get; set; }
        public string tradepoint_name { get; set; }
        public string tradepoint_address { get; set; }
        public string module_name { get; set; }
        public string app_version { get; set; }
    }

    public class AppInfo
    {
        public string Version { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class ReceiptItem
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string Quantity { get; set; }
        public string Price { get; set; }
        public string Amount { get; set; }
        public string PerVat { get; set; }
        public string Vat { get; set; }
        public int Returned { get; set; }
        public int Discount { get; set; }
        public int DiscountPer { get; set; }
        public bool Mark { get; set; }
        public string CommitentTin { get; set; }
        public string ClassifierClassCode { get; set; }
        public string Label { get; set; }
        public int VatPercent { get; set; }
        public bool IsFavourite { get; set; }
        public bool PriceSetCashbox { get; set; }
        public int OwnerType { get; set; }
        public string ProductLabel { get; set; }
        public string ProductPackage { get; set; }
        public string ProductPackageName { get; set; }
        public string ProductId { get; set; }
        public string ProductExternalId { get; set; }
    }

    /// <summary>
    /// Операция продажи или возврата. AppJson и ItemsJson - текстовые JSON-строки; ParseNestedJsonFields
    /// делает из них вложенные объекты app и items отправляемого JSON.
    /// </summary>
    public class MultibankReceipt
    {
        public int ModuleOperationType { get; set; }
        public string ContragentName { get; set; }
        public string TradepointName { get; set; }
        public string TradepointAddress { get; set; }
        public string ReceiptGnkTime { get; set; }
        public string ReceiptGnkDatetime { get; set; }
        public string ReceiptTin { get; set; }
        public string ReceiptCashierName { get; set; }
        public decimal ReceiptSum { get; set; }
        public decimal ReceiptDiscount { get; set; }
        public decimal ReceiptPayed { get; set; }
        public decimal ReceiptGnkReceivedCash { get; set; }
        public decimal ReceiptGnkReceivedCard { get; set; }
        public decimal ReceiptOdd { get; set; }
        public double ReceiptVat { get; set; }
        public string Version { get; set; }
        public string ModuleGnkId { get; set; }
        public string ModuleGnkTerminalId { get; set; }
        public string ReceiptGnkTerminalId { get; set; }
        public string ReceiptGnkFiscalSign { get; set; }
        public string ReceiptGnkReceiptSeq { get; set; }
        public string ReceiptGnkQrCodeUrl { get; set; }
        public string ReceiptId { get; set; }
        public string ShiftId { get; set; }
        public string ReceiptSaleId { get; set; }
        public string Comment { get; set; }
        public string ContractorName { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// These three are not serialized. The JSON text reaches the output only through App and
        /// ItemsData, and the Items list not at all.
        /// </summary>
        [JsonIgnore] public string AppJson { get; set; }
        [JsonIgnore] public string ItemsJson { get; set; }
        [JsonIgnore] public List<ReceiptItem> Items { get; set; }
        [JsonProperty("app")] public JToken App { get; private set; }
        [JsonProperty("items")] public JToken ItemsData { get; private set; }

        /// <summary>
        /// Empty or null text gives a null token, written as null in the output, and text that is
        /// not valid JSON throws. For example, ItemsJson [{"name":"x"}] is sent as a nested array,
        /// not as a quoted string. It has to be called again after AppJson or ItemsJson change.
        /// </summary>
        public void ParseNestedJsonFields()
        {
            App = string.IsNullOrEmpty(AppJson) ? null : JToken.Parse(AppJson);
            ItemsData = string.IsNullOrEmpty(ItemsJson) ? null : JToken.Parse(ItemsJson);
        }
    }
}
