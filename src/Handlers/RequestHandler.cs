/*
 * Handles requests to a local fiscal-module service. ExecuteAsync reads the body and answers
 * "/info" paths straight from FiscalDrive.GetInfo. Any other body is treated as a JSON-RPC call:
 * its Method picks a case that calls a FiscalDrive, records fiscalized receipts through
 * FiscalDbManager and builds the reply with Utils.CreateHttpResponseString. OpenZReportAsync and
 * CloseZReportAsync open and close the shift and return a payload that ExecuteAsync queues with
 * MultibankApiService only on status 200. The GetMultibankReceipt overloads map a fiscalized sale
 * or refund into a MultibankReceipt for the caller. Shared state lives in MyHttpService
 * (MemoryCache, Info, ZReportOpened) and in Properties.AppSettings.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Globalization;
using NorbeRex.Models;
using NorbeRex.Handlers;
using NorbeRex.FiscalDriveModels;
using Newtonsoft.Json;
using rkeeper.Helpers;
using NorbeRex.Helpers;
using NorbeRex.Services;
using NorbeRex.MXIKService;
using MXIKService.Helpers;
using NorbeRex.Dbs;
using System.Resources;
using Newtonsoft.Json.Linq;

namespace NorbeRex.Handlers
{
    /// <summary>
    /// Static class with no fields of its own. Everything that lasts between calls is kept in
    /// MyHttpService, AppSettings and the two database managers, so each call sees what earlier
    /// calls left there.
    /// </summary>
    public static class RequestHandler
    {
        /// <summary>
        /// Turns one HTTP request into a response tuple; each branch sets the body and the status
        /// code together. multibankReceipt is non-null only after a successful sale or refund
        /// receipt. Exceptions raised inside, including bad JSON, a missing "Time" value or a
        /// non-numeric "Number", end in the catch block as status 500 and do not propagate.
        /// </summary>
        public static async Task<(string responseString, MultibankApiService.MultibankReceipt multibankReceipt, string contentType, int statusCode)> ExecuteAsync(HttpListenerRequest request)
        {
            // Each branch overwrites this. It stays empty only when a fiscal call returns neither
            // a Result nor an Error.
            var responseString = "";
            // Filled only on the success paths of SendSaleReceipt (operation type 3) and
            // SendRefundReceipt (type 4); every other outcome returns null here.
            MultibankApiService.MultibankReceipt multibankReceipt = null;
            var statusCode = 200;
            // Declared outside the try so the catch block can still echo the JSON-RPC version and
            // id when a failure happens after deserialization. It stays null for "/info" requests
            // and when the body fails to deserialize.
            JsonRpcRequest jsonRpcRequest = null;
            try
            {
                string requestBody;
                // The body is read in full as UTF-8 whatever charset the client declared. The
                // stream and the reader are disposed once the string is taken, so the body can be
                // read only at this point.
                using (var body = request.InputStream) // here we have data
                {
                    using (var reader = new System.IO.StreamReader(body, Encoding.UTF8))
                    {
                        requestBody = reader.ReadToEnd();
                    }
                }

                // The whole raw body, receipts included, is logged before any parsing, so
                // malformed requests still leave a trace in the log.
                Logger.Info($"RequestHandler -> Request Contents: {requestBody}");

                // входящий запрос может быть не JSONRPC
                // здесь сделано исключение для MultiBank чтобы тот поддерживал SetupSimpleHttpServer и работал с касой RKeeper

                var fiscalDrive = new FiscalDrive();
                // Paths starting with "/info" skip JSON-RPC. The body only has to be a JSON
                // object, the default FiscalDrive is always used, and responses are built without
                // a JSON-RPC version or id.
                if (request.Url.AbsolutePath.StartsWith("/info"))
                {
                    // Parsed only to look for the "AppletVersion" key. A body that is not a JSON
                    // object throws here, and the catch answers 500.
                    var inputData = JObject.Parse(requestBody);
                    var result = await fiscalDrive.GetInfo().ConfigureAwait(false);
                    if (result.Result != null)
                    {
                        // When the body carries an "AppletVersion" key, only the applet version is
                        // returned; otherwise the full GetInfo result is returned with fiscalSn
                        // filled in. In both cases a blocked cashbox still returns the data, but
                        // with status 403 and the transliterated billing message.
                        if (inputData.ContainsKey("AppletVersion"))
                        {
                            // MultiBank версия аплета.
                            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                            {
                                statusCode = 200;
                                responseString = Utils.CreateHttpResponseString(true, statusCode, "", new 
                                {
                                    AppletVersion = result.Result.AppletVersion
                                });
                            }
                            else
                            {
                                statusCode = 403;
                                responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Касса заблокирована. ") + Transliter.Translate(Properties.AppSettings.Default.MultibankCashboxBillingInfo), new 
                                {
                                    AppletVersion = result.Result.AppletVersion
                                });
                            }
                        }
                        else
                        {
                            // fiscalSn from Utils.GetSN is written onto successful results
                            // throughout this file before they are serialized into a response.
                            result.Result.fiscalSn = Utils.GetSN();

                            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                            {
                                statusCode = 200;
                                responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result);
                            }
                            else
                            {
                                statusCode = 403;
                                responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Касса заблокирована. ") + Transliter.Translate(Properties.AppSettings.Default.MultibankCashboxBillingInfo), result.Result);
                            }
                        }
                    }
                    else if (result.Error != null)
                    {
                        // Errors from the fiscal module are logged and returned with status 500,
                        // using the module's own message as text and the whole error object as
                        // data.
                        Logger.Error($"RequestHandler -> FiscalDrive -> GetInfo -> Error: {JsonConvert.SerializeObject(result.Error)}");
                        statusCode = 500;
                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error);
                    }
                }
                else
                {
                    // An empty body deserializes to null. The Params access on the next line then
                    // throws, and the catch answers 500 without a JSON-RPC id.
                    jsonRpcRequest = JsonConvert.DeserializeObject<JsonRpcRequest>(requestBody);

                    // A non-empty "FactoryID" param replaces the default FiscalDrive with one
                    // bound to that module, and every case below uses that instance. An absent,
                    // null or empty value keeps the default.
                    if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("FactoryID", out object factoryIDRawValue))
                    {
                        if (factoryIDRawValue != null && !string.IsNullOrEmpty(factoryIDRawValue.ToString()))
                        {
                            fiscalDrive = new FiscalDrive(factoryIDRawValue.ToString());
                        }
                    }

                    // GetInfo and the two Z-report queries still return their data when the
                    // cashbox is blocked, only with status 403. The methods that change fiscal
                    // state check MultibankIsCashboxBlocked first and return 403 before the fiscal
                    // module is touched.
                    switch (jsonRpcRequest.Method)
                    {
                        case "Api.ListFiscalDrives":
                            {

                                // ListFiscalDrives is the one case that never checks the blocked
                                // flag.
                                var result = await fiscalDrive.ListFiscalDrives().ConfigureAwait(false);
                                if (result.Result != null)
                                {
                                    statusCode = 200;
                                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                else if (result.Error != null)
                                {
                                    Logger.Error($"RequestHandler -> FiscalDrive -> ListFiscalDrives -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                    statusCode = 500;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                break;
                            }
                        // GetInfo answers from a cache kept per FactoryID. The key ends with the
                        // FactoryID param, or with nothing when none is given (for example
                        // "RequestHandler.Api.GetInfo." for the default module), so different
                        // modules never share entries.
                        case "Api.GetInfo":
                            {

                                // у каждого фискального модуля (FactoryID) свой кэш и свой фоллбэк
                                string cacheKeyGetInfo = $"RequestHandler.Api.GetInfo.{(jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("FactoryID", out object factoryID) ? factoryID : null)}";

                                // сделаем коллбек для Нукуса. Был баг 215-та ошибка при отправке чека. Кэш если в течение 10 секунд вызван метод GetInfo
                                // реальный серийный номер generic И tasnif МОЖНО получить только через GetInfo, т.к. на методах продажу надо свой, при закрытии свой
                                // каждый метод кэшируется и используется кэш из предыдцщего вызова. МОЖЕТ УСТАРЕТЬ И ВОЗНИКНУТЬ ПРОБЛЕМА. ЛУЧШЕ ВСЕГДА ДЕРГАТЬ GetInfo

                                if (!MyHttpService.MemoryCache.TryGetValue(cacheKeyGetInfo, out ResultModel<GetInfoResultModel> result))
                                {
                                    // On a cache miss the module is queried. The 10-second entry
                                    // set below means repeated calls inside that window reuse one
                                    // module answer.
                                    result = await fiscalDrive.GetInfo().ConfigureAwait(false);
                                    // A missing result or an empty TerminalID is replaced by the
                                    // last good answer for this module, kept under the key plus
                                    // ".Fallback". When this module has no such answer yet, the
                                    // process-wide MyHttpService.Info is used instead.
                                    // result.Error is kept as returned, but the non-null Result
                                    // then makes the response a success.
                                    if (result.Result == null || string.IsNullOrEmpty(result.Result.TerminalID)) // бывает при проблеме с налоговой
                                    {
                                        // возьмем кэш из прошлых вызовов этого модуля, а если их не было - общий MyHttpService.Info
                                        result.Result = MyHttpService.MemoryCache.Get<GetInfoResultModel>(cacheKeyGetInfo + ".Fallback") ?? MyHttpService.Info;
                                    }
                                    else // запомним для фоллбэка
                                    {
                                        // Only answers that carry a TerminalID refresh the two
                                        // fallbacks. The ".Fallback" entry is set without the
                                        // 10-second expiry used for the main entry.
                                        MyHttpService.Info = result.Result;
                                        MyHttpService.MemoryCache.Set(cacheKeyGetInfo + ".Fallback", result.Result);
                                    }
                                    // The result is cached for 10 seconds even when a fallback was
                                    // substituted, so that substituted answer is served for the
                                    // whole window without asking the module again.
                                    MyHttpService.MemoryCache.Set(cacheKeyGetInfo, result, TimeSpan.FromSeconds(10));
                                }
                                else
                                {
                                    // A cached answer carries the time of its first read, so
                                    // CurrentTime is overwritten with the local clock in
                                    // "yyyy-MM-dd HH:mm:ss" form. A fresh answer keeps the
                                    // module's own time.
                                    if (result.Result != null)
                                    {
                                        // сразу подставим время компьютера
                                        result.Result.CurrentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                                if (result.Result != null)
                                {
                                    // A null TerminalID becomes an empty string so the response
                                    // always contains the field.
                                    if (result.Result.TerminalID == null)
                                    {
                                        result.Result.TerminalID = "";
                                    }
                                    // As in the other read-only cases, a blocked cashbox does not
                                    // hide the data. It sets the success flag to false, sets the
                                    // status to 403, and puts the transliterated block notice in
                                    // front of the billing text.
                                    if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                    {
                                        statusCode = 200;
                                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    else
                                    {
                                        statusCode = 403;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Касса заблокирована. ") + Transliter.Translate(Properties.AppSettings.Default.MultibankCashboxBillingInfo), result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                }
                                else if (result.Error != null)
                                {
                                    Logger.Error($"RequestHandler -> FiscalDrive -> GetInfo -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                    statusCode = 500;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }


                                break;
                            }
                        case "Api.GetZReportInfoByNumber":
                            {
                                // "Number" is required; without it the case answers 400. The cache
                                // key is built from the raw value's text, e.g.
                                // "Api.GetZReportInfoByNumber5" for 5.
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Number", out object numberRawValue))
                                {
                                    // сделаем коллбек для Нукуса. Был баг 215-та ошибка при отправке чека. Кэш если в течение 10 секунд вызван метод GetInfo
                                    // реальный серийный номер generic И tasnif МОЖНО получить только через GetInfo, т.к. на методах продажу надо свой, при закрытии свой
                                    // каждый метод кэшируется и используется кэш из предыдцщего вызова. МОЖЕТ УСТАРЕТЬ И ВОЗНИКНУТЬ ПРОБЛЕМА. ЛУЧШЕ ВСЕГДА ДЕРГАТЬ GetInfo
                                    string cacheKey = $"Api.GetZReportInfoByNumber{numberRawValue}";

                                    // Convert.ToInt32 throws on text that is not a number and on
                                    // values outside the Int32 range; the catch then answers 500.
                                    var number = Convert.ToInt32(numberRawValue);
                                    Logger.Info($"RequestHandler -> Api.GetZReportInfoByNumber -> Number: {number}");

                                    // Results are cached for 10 seconds per number, error results
                                    // included. A failed lookup is therefore served from the cache
                                    // until its entry expires.
                                    if (!MyHttpService.MemoryCache.TryGetValue(cacheKey, out ResultModel<GetZReportInfoResultModel> result))
                                    {
                                        // Positive numbers go to GetZReportInfoByNumber. Zero and
                                        // negative values go to GetZReportInfo with the same
                                        // value; CloseZReportAsync also calls GetZReportInfo with
                                        // 0 to read its totals.
                                        if (number > 0)
                                        {
                                            result = await fiscalDrive.GetZReportInfoByNumber(number).ConfigureAwait(false);
                                        }
                                        else
                                        {
                                            result = await fiscalDrive.GetZReportInfo(number).ConfigureAwait(false);
                                        }
                                        MyHttpService.MemoryCache.Set(cacheKey, result, TimeSpan.FromSeconds(10));
                                    }

                                    // Number is overwritten with the requested value (for example
                                    // 0 when GetZReportInfo was used), and fiscalSn is added
                                    // before the response is built.
                                    if (result.Result != null)
                                    {
                                        result.Result.Number = number;
                                        result.Result.fiscalSn = Utils.GetSN();
                                        if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                        {
                                            statusCode = 200;
                                            responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        }
                                        else
                                        {
                                            statusCode = 403;
                                            responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Касса заблокирована. ") + Transliter.Translate(Properties.AppSettings.Default.MultibankCashboxBillingInfo), result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        }
                                    }
                                    else if (result.Error != null)
                                    {
                                        Logger.Error($"RequestHandler -> FiscalDrive -> GetZReportInfoByNumber -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                        statusCode = 500;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                }
                                else
                                {
                                    statusCode = 400;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Number» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                break;
                            }
                        case "Api.GetZReportInfo":
                            {
                                // Same shape as the previous case, but with no cache and no branch
                                // on the sign: every number, zero included, goes straight to
                                // GetZReportInfo.
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Number", out object numberRawValue))
                                {
                                    var number = Convert.ToInt32(numberRawValue);
                                    Logger.Info($"RequestHandler -> Api.GetZReportInfo -> Number: {number}");

                                    var result = await fiscalDrive.GetZReportInfo(number).ConfigureAwait(false);
                                    if (result.Result != null)
                                    {
                                        result.Result.Number = number;
                                        result.Result.fiscalSn = Utils.GetSN();
                                        if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                        {
                                            statusCode = 200;
                                            responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        }
                                        else
                                        {
                                            statusCode = 403;
                                            responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Касса заблокирована. ") + Transliter.Translate(Properties.AppSettings.Default.MultibankCashboxBillingInfo), result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        }
                                    }
                                    else if (result.Error != null)
                                    {
                                        Logger.Error($"RequestHandler -> FiscalDrive -> GetZReportInfo -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                        statusCode = 500;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                }
                                else
                                {
                                    statusCode = 400;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Number» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                break;
                            }
                        // Opens a shift. The blocked check comes before the param check, so a
                        // blocked cashbox answers 403 even to a malformed call.
                        case "Api.OpenZReport":
                            {
                                if (Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                {
                                    statusCode = 403;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    break;
                                }
                                // The "Time" param must be present, but its value is never read;
                                // OpenZReportAsync takes no time from the request.
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Time", out object timeRawValue))
                                {
                                    // гнк того же требует об открытии
                                    if (MyHttpService.ZReportOpened == true)
                                    {
                                        // When MyHttpService.ZReportOpened is already set, the
                                        // call answers success with only fiscalSn and status 200
                                        // (the initial value) and never reaches the module.
                                        // OpenZReportAsync sets this flag, and CloseZReportAsync
                                        // clears it after a successful close.
                                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", new OpenZReportResultModel() { fiscalSn = Utils.GetSN() }, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                                        Logger.Error($"RequestHandler -> Api.OpenZReport -> ZReportOpened");

                                        break;
                                    }

                                    // No cashier name or shift id is passed. OpenZReportAsync
                                    // therefore generates a new shift id and takes the cashier
                                    // name from the stored contragent info.
                                    var openZReportResponse = await OpenZReportAsync(jsonRpcRequest, null, null, fiscalDrive).ConfigureAwait(false);
                                    responseString = openZReportResponse.responseString;
                                    statusCode = openZReportResponse.statusCode;
                                    // The open-shift payload is queued only on a 200 that comes
                                    // with a payload. A module answer of code 36912 also gives 200
                                    // but no payload, so nothing is queued then.
                                    if (statusCode == 200 && openZReportResponse.infoToMultibank != null)
                                    {
                                        MultibankApiService.SendOperationsQueue(openZReportResponse.infoToMultibank, "Api.OpenZReport");
                                    }
                                }
                                else
                                {
                                    statusCode = 400;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Time» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                break;
                            }
                        // The close path mirrors the open path: a blocked cashbox answers 403
                        // first, then a "Time" param is required but its value is not read.
                        case "Api.CloseZReport":
                            {
                                if (Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                {
                                    statusCode = 403;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    break;
                                }
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Time", out object timeRawValue))
                                {
                                    // CloseZReportAsync reads the totals before closing. A shift
                                    // without sales is answered as success with no close and no
                                    // payload, so the queue step below is skipped.
                                    var closeZReportResponse = await CloseZReportAsync(jsonRpcRequest, null, fiscalDrive).ConfigureAwait(false);
                                    responseString = closeZReportResponse.responseString;
                                    statusCode = closeZReportResponse.statusCode;
                                    // infoToMultibank is built before the close is attempted, so
                                    // this 200 check is what keeps a failed close from being
                                    // queued.
                                    if (statusCode == 200 && closeZReportResponse.infoToMultibank != null)
                                    {
                                        Logger.Info($"RequestHandler -> Api.CloseZReport -> InfoToMultibank: {JsonConvert.SerializeObject(closeZReportResponse.infoToMultibank)}");

                                        MultibankApiService.SendOperationsQueue(closeZReportResponse.infoToMultibank, "Api.CloseZReport");
                                    }
                                }
                                else
                                {
                                    statusCode = 400;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Time» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                break;
                            }
                        // Sale receipts go through these steps in order: blocked check, one-shot
                        // replay of a stored result, receipt parsing, duplicate lookup by OrderId,
                        // item validation, time correction, fiscalization, then storage and
                        // marking bookkeeping.
                        case "Api.SendSaleReceipt":
                            {
                                if (Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                {
                                    statusCode = 403;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    break;
                                }
                                
                                // баг в отправке только на клиенте. Отправка данной же операции на сервер - проходит
                                // проверив логи запроса от rkeeper видно, что данные приходят в поле с грязью. Прямые подключения RKeeperLibDotNet и MinoraBridgeDotNet выполняются без грязи
                                if (!string.IsNullOrEmpty(Properties.AppSettings.Default.LastRKeeperReceiptJson))
                                {
                                    // When LastRKeeperReceiptJson holds a stored ResultModel, that
                                    // result is the answer to this call whatever the params
                                    // contain, and the module is not called. A stored error
                                    // becomes a 500 with its message.
                                    var result = JsonConvert.DeserializeObject<ResultModel<FiscalReceiptDataResultModel>>(Properties.AppSettings.Default.LastRKeeperReceiptJson);
                                    if (result.Error == null)
                                    {
                                        statusCode = 200;
                                        result.Result.fiscalSn = Utils.GetSN();
                                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    else
                                    {
                                        statusCode = 500;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    // The setting is cleared and saved in both outcomes, so a
                                    // stored result is replayed only once and the next call takes
                                    // the normal path.
                                    Properties.AppSettings.Default.LastRKeeperReceiptJson = "";
                                    Properties.AppSettings.Default.Save();
                                    break;
                                }

                                // "Receipt" is read as a raw object and used through its string
                                // form. Both the typed deserialization and the JObject parse below
                                // rely on that form.
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Receipt", out object receiptRawValue))
                                {
                                    Logger.Info($"RequestHandler -> Api.SendSaleReceipt -> Receipt rawValue: {JsonConvert.SerializeObject(receiptRawValue)}");

                                    // A null value, an empty string or the literal "{}" is
                                    // rejected with 400 before any parsing.
                                    if(receiptRawValue == null || string.IsNullOrEmpty(receiptRawValue.ToString()) || receiptRawValue.ToString() == "{}")
                                    {
                                        statusCode = 400;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("«Receipt» в «params» пустой"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        break;
                                    }

                                    // The same JSON is read twice: into the typed Receipt for
                                    // processing, and into a JObject so the original "Time" text
                                    // can be parsed exactly further down.
                                    var fiscalReceipt = JsonConvert.DeserializeObject<Receipt>(receiptRawValue.ToString());
                                    var fiscalReceiptJObject = JObject.Parse(receiptRawValue.ToString());
                                    if (fiscalReceipt != null)
                                    {
                                        // A receipt without "Time", or a null deserialization
                                        // result, skips this block and falls through to the 400
                                        // "malformed" answer that follows it.
                                        if (fiscalReceipt.Time != null && fiscalReceiptJObject["Time"] != null)
                                        {
                                            // идемпотентность — один orderId (UUID) = одна фискализация.
                                            // Если в чеке orderId не пришел, используем временный guid — это пока не все клиенты передают orderId

                                            string orderId = !string.IsNullOrEmpty(fiscalReceipt.OrderId)
                                                ? fiscalReceipt.OrderId
                                                : System.Guid.NewGuid().ToString();

                                            // быстрый дубликат от клиента — вернем сохраненный чек, фискальник не трогаем
                                            if (!string.IsNullOrEmpty(fiscalReceipt.OrderId))
                                            {
                                                // Only an OrderId supplied by the client is checked.
                                                // A stored FiscalizedOrder for it means the sale was
                                                // already fiscalized, so the saved fields are
                                                // returned and the module is not called again. A
                                                // generated GUID is new every time, so receipts
                                                // without an OrderId are never matched.
                                                var saved = Dbs.FiscalDbManager.GetFiscalizedOrder(orderId);
                                                if (saved != null)
                                                {
                                                    Logger.Info($"RequestHandler -> Api.SendSaleReceipt -> orderId: {orderId} уже фискализирован, возвращаем сохранённый результат");

                                                    // The replayed answer is rebuilt from the stored
                                                    // row; only fiscalSn is taken fresh from
                                                    // Utils.GetSN.
                                                    var savedSaleCached = new FiscalReceiptDataResultModel
                                                    {
                                                        TerminalID = saved.TerminalId,
                                                        DateTime = saved.DateTime,
                                                        AppletVersion = saved.AppletVersion,
                                                        ReceiptSeq = saved.ReceiptSeq,
                                                        FiscalSign = saved.FiscalSign,
                                                        QRCodeURL = saved.QRCodeURL,
                                                        fiscalSn = Utils.GetSN()
                                                    };

                                                    statusCode = 200;
                                                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", savedSaleCached, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                                    break;
                                                }
                                            }

                                            // The raw "Time" text must match "yyyy-MM-dd HH:mm:ss"
                                            // under the invariant culture, and it replaces
                                            // whatever the deserializer produced. Any other layout
                                            // throws, and the catch answers 500.
                                            var time = DateTime.ParseExact(fiscalReceiptJObject["Time"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                            fiscalReceipt.Time = time;

                                            // фикс битой кодировки в названиях продуктов
                                            foreach (var g in fiscalReceipt.Items)
                                            {
                                                // Each non-empty item name passes through
                                                // Utils.FixBrokenEncoding. This happens before
                                                // validation and before the receipt is serialized
                                                // for logging, storage and the module, so all of
                                                // them see the repaired name.
                                                if (!string.IsNullOrEmpty(g.Name))
                                                {
                                                    g.Name = Utils.FixBrokenEncoding(g.Name);
                                                }
                                            }

                                            // === Серверная валидация ИКПУ (SPIC) ===
                                            // Проверяем, что в чеке нет запрещенных товаров.
                                        // Если конфиг tasnif недоступен — чек НЕ принимаем (TasnifNotAvailable).
                                        var validationResult = ReceiptItemValidator.ValidateItems(fiscalReceipt.Items, fiscalReceipt.ReceivedCash, fiscalReceipt.ConfirmTasnifStatus);
                                        // Validation receives the items, ReceivedCash and
                                        // ConfirmTasnifStatus. An invalid result or
                                        // TasnifNotAvailable stops the sale with status 500 before
                                        // the time correction and before the module call. The
                                        // TasnifNotAvailable flag is also passed to the response
                                        // builder.
                                        if (!validationResult.IsValid || validationResult.TasnifNotAvailable)
                                        {
                                            Logger.Error($"RequestHandler проверка ИКПУ 1: {validationResult.Errors}");

                                            var errorMessage = Transliter.Translate(validationResult.ErrorMessage);
                                            statusCode = 500;
                                            responseString = Utils.CreateHttpResponseStringWithTasnifCheck(false, statusCode, errorMessage, validationResult.TasnifNotAvailable, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                                            Logger.Error($"RequestHandler проверка ИКПУ 2: {responseString}");
                                            break;
                                        }

                                            // Times more than a minute in the past are replaced
                                            // with the local clock. A receipt stamped 90 seconds
                                            // ago is sent with the current time; one stamped 30
                                            // seconds ago, or in the future, keeps its own time.
                                            if (fiscalReceipt.Time <= DateTime.Now.AddMinutes(-1)) // если интеризация она могла неправильно отдать время
                                            {
                                                fiscalReceipt.Time = DateTime.Now;
                                            }
                                            // Serialized after the name repair and the time
                                            // correction, so the logged and stored JSON matches
                                            // the object that is sent to the module.
                                            var receiptJson = JsonConvert.SerializeObject(fiscalReceipt);
                                            Logger.Info($"RequestHandler -> Api.SendSaleReceipt -> ReceiptJson: {receiptJson}");

                                            // Success is judged only by Error being null; on that
                                            // path result.Result is read without a further check.
                                            var result = await fiscalDrive.SendSaleReceipt(fiscalReceipt).ConfigureAwait(false);
                                            if (result.Error == null)
                                            {
                                                // This stored row is what makes the duplicate check
                                                // above work, and what lets a later refund carrying
                                                // only an OrderId rebuild its RefundInfo. When the
                                                // client gave no OrderId, the generated GUID is
                                                // stored instead.
                                                Dbs.FiscalDbManager.Insert(new FiscalizedOrder()
                                                {
                                                    Method = "SendSaleReceipt",
                                                    AppletVersion = result.Result.AppletVersion,
                                                    TerminalId = result.Result.TerminalID,
                                                    DateTime = result.Result.DateTime,
                                                    OrderId = orderId,
                                                    Json = receiptJson,
                                                    QRCodeURL = result.Result.QRCodeURL,
                                                    FiscalSign = result.Result.FiscalSign,
                                                    ReceiptSeq = result.Result.ReceiptSeq,
                                                    IsRefund = false
                                                });

                                                // существующую логику оставляю
                                                var markingList = fiscalReceipt.Items.Where(w => !string.IsNullOrEmpty(w.Label)).Select(s => s.Label).ToList();
                                                // Marking labels of the sale are recorded in
                                                // MarkingDbManager only after the module has
                                                // accepted the receipt. A failure here is logged and
                                                // does not change the success answer.
                                                if (markingList.Any())
                                                {
                                                    // маркировки будут валяться в кэше если фискализация не будет произведена, учитывая проверку ИКПУ во время WebSocket сессии этого быть не должно
                                                    // поэтому мы их наоборт добавляем если фискализация была произведена
                                                    try
                                                    {
                                                        MarkingDbManager.Insert(markingList);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Logger.Error(ex, $"RequestHandler -> SendRefundReceipt -> MarkingDbManager.Remove error actionId: {orderId}");
                                                    }
                                                }

                                                Logger.Info($"RequestHandler SendSaleReceipt actionId: {orderId}, soliq result success json: {JsonConvert.SerializeObject(result.Result)}");
                                                statusCode = 200;
                                                result.Result.fiscalSn = Utils.GetSN();
                                                // The response is built before GetMultibankReceipt
                                                // runs. That method catches its own errors and
                                                // returns null, so a mapping failure leaves the sale
                                                // answered with 200 and no receipt in the returned
                                                // tuple.
                                                responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                                                // MULTIBANK // for Multibank
                                                multibankReceipt = GetMultibankReceipt(3, result.Result, fiscalReceipt); // send sale receipt
                                                // MULTIBANK

                                            }
                                            else
                                            {
                                                Logger.Error($"RequestHandler -> FiscalDrive -> SendSaleReceipt -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                                statusCode = 500;
                                                responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                            }
                                            break;
                                        }
                                    }
                                    // Reached only when the typed receipt is null or has no
                                    // "Time", because every path inside that block ends in break.
                                    statusCode = 400;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("«Receipt» в «params» сформирован неправильно"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }
                                else
                                {
                                    // Reached when params is null or has no "Receipt" key.
                                    statusCode = 400;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Receipt» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                }

                                break;
                            }
                        // Refund receipts go through these steps: blocked check, one-shot replay
                        // of LastRKeeperDeletionOrRefundReceiptJson, parsing, resolving
                        // RefundInfo, fiscalization, storage and marking removal.
                        case "Api.SendRefundReceipt":
                            {
                                if (Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                {
                                    statusCode = 403;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    break;
                                }

                                // баг в отправке только на клиенте. Отправка данной же операции на сервер - проходит
                                // проверив логи запроса от rkeeper видно, что данные приходят в поле с грязью. Прямые подключения RKeeperLibDotNet и MinoraBridgeDotNet выполняются без грязи
                                if (!string.IsNullOrEmpty(Properties.AppSettings.Default.LastRKeeperDeletionOrRefundReceiptJson))
                                {
                                    // Same one-shot replay as the sale case, using its own
                                    // setting. The setting is cleared and saved after use whether
                                    // it held a result or an error.
                                    var result = JsonConvert.DeserializeObject<ResultModel<FiscalReceiptDataResultModel>>(Properties.AppSettings.Default.LastRKeeperDeletionOrRefundReceiptJson);
                                    if (result.Error == null)
                                    {
                                        statusCode = 200;
                                        result.Result.fiscalSn = Utils.GetSN();
                                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    else
                                    {
                                        statusCode = 500;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    Properties.AppSettings.Default.LastRKeeperDeletionOrRefundReceiptJson = "";
                                    Properties.AppSettings.Default.Save();
                                    break;
                                }

                                // There is no empty-receipt check here as there is for sales. A
                                // null receipt or a missing "Time" throws on the lines below, and
                                // the catch answers 500.
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Receipt", out object refundReceiptRawValue))
                                {
                                    Logger.Info($"RequestHandler -> Api.SendRefundReceipt -> Receipt rawValue: {JsonConvert.SerializeObject(refundReceiptRawValue)}");

                                    var refundReceipt = JsonConvert.DeserializeObject<RefundReceipt>(refundReceiptRawValue.ToString());
                                    // As for sales, the raw "Time" text must match "yyyy-MM-dd
                                    // HH:mm:ss" exactly, and this parse replaces the deserialized
                                    // Time.
                                    var time = DateTime.ParseExact(JObject.Parse(refundReceiptRawValue.ToString())["Time"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                    refundReceipt.Time = time;

                                    // фикс битой кодировки
                                    foreach (var g in refundReceipt.Items)
                                    {
                                        if (!string.IsNullOrEmpty(g.Name))
                                        {
                                            g.Name = Utils.FixBrokenEncoding(g.Name);
                                        }
                                    }

                                    // orderId may be null here. It is used both to find the
                                    // original sale and, after success, as the key of the stored
                                    // refund row.
                                    string orderId = refundReceipt?.OrderId;
                                    // A refund must point to its sale through
                                    // RefundInfo.FiscalSign. When the sign is missing, an OrderId
                                    // is required, and the stored sale row for it supplies the
                                    // terminal, sequence, sign and date. With neither a sign nor
                                    // an OrderId the answer is 400.
                                    if (string.IsNullOrEmpty(refundReceipt.RefundInfo?.FiscalSign))
                                    {
                                        // иногда возврат идет только по ID без RefundInfo
                                        if (string.IsNullOrEmpty(orderId))
                                        {
                                            statusCode = 400;
                                            responseString = Utils.CreateHttpResponseString(false, statusCode, "Метод - " + jsonRpcRequest.Method + ". Нет ключа «RefundInfo» в «params Receipt» и ключ «OrderId» пустой", null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                            break;
                                        }
                                        // If no sale row exists, the 400 response is set here and
                                        // RefundInfo stays without a sign. The block below is then
                                        // skipped, and the case ends at the later break with that
                                        // 400.
                                        var saleFiscalizedOrder = Dbs.FiscalDbManager.GetFiscalizedOrder(orderId);
                                        if (saleFiscalizedOrder == null)
                                        {
                                            statusCode = 400;
                                            responseString = Utils.CreateHttpResponseString(false, statusCode, "Метод - " + jsonRpcRequest.Method + ". В базе не найден чек продажи для формирование «RefundInfo»", null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        }
                                        else
                                        {
                                            refundReceipt.RefundInfo = new RefundInfo
                                            {
                                                TerminalID = saleFiscalizedOrder.TerminalId,
                                                ReceiptSeq = saleFiscalizedOrder.ReceiptSeq,
                                                FiscalSign = saleFiscalizedOrder.FiscalSign,
                                                DateTime = saleFiscalizedOrder.DateTime
                                            };
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(refundReceipt.RefundInfo?.FiscalSign))
                                    {
                                        // The sale date is reduced to digits by removing '-', ' '
                                        // and ':'. Text in "yyyy-MM-dd HH:mm:ss" form becomes the
                                        // 14-digit "yyyyMMddHHmmss" form; a value already in that
                                        // form is unchanged.
                                        refundReceipt.RefundInfo.DateTime = refundReceipt.RefundInfo.DateTime.Replace("-", "")
                                            .Replace(" ", "")
                                            .Replace(":", "");

                                        // Same one-minute rule as the sale case, applied only once
                                        // a RefundInfo is known.
                                        if (refundReceipt.Time <= DateTime.Now.AddMinutes(-1)) // если интеризация она могла неправильно отдать время
                                        {
                                            refundReceipt.Time = DateTime.Now;
                                        }
                                        // Serialized after the RefundInfo date was compacted and
                                        // the time corrected, so the stored JSON matches the
                                        // object sent to the module.
                                        var receiptJson = JsonConvert.SerializeObject(refundReceipt);
                                        var result = await fiscalDrive.SendRefundReceipt(refundReceipt).ConfigureAwait(false);

                                        if (result.Error == null)
                                        {
                                            // в случае если нет orderId нужно сгенерировать новый id
                                            if (string.IsNullOrEmpty(orderId))
                                            {
                                                // A refund without an OrderId gets a fresh GUID,
                                                // used only for its stored row. The GUID is
                                                // generated after success, so failed refunds create
                                                // no id.
                                                orderId = System.Guid.NewGuid().ToString();
                                            }
                                            // Stored as its own row with IsRefund set and the
                                            // module's own sign and sequence, separate from the
                                            // sale row.
                                            Dbs.FiscalDbManager.Insert(new FiscalizedOrder()
                                            {
                                                Method = "SendRefundReceipt",
                                                AppletVersion = result.Result.AppletVersion,
                                                TerminalId = result.Result.TerminalID,
                                                DateTime = result.Result.DateTime,
                                                OrderId = orderId,
                                                Json = receiptJson,
                                                QRCodeURL = result.Result.QRCodeURL,
                                                FiscalSign = result.Result.FiscalSign,
                                                ReceiptSeq = result.Result.ReceiptSeq,
                                                IsRefund = true
                                            });

                                            // существующую логику оставляю

                                            var markingList = refundReceipt.Items.Where(w => !string.IsNullOrEmpty(w.Label)).Select(s => s.Label).ToList();
                                            // Labels of the refunded items are removed from
                                            // MarkingDbManager, the reverse of the sale case. A
                                            // failure is logged and the refund answer stays 200.
                                            if (markingList.Any())
                                            {
                                                // маркировки будут валяться в кэше если фискализация не будет произведена, учитывая проверку ИКПУ во время WebSocket сессии этого быть не должно
                                                // поэтому мы их убираем если фискализация была произведена
                                                try
                                                {
                                                    MarkingDbManager.Remove(markingList);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.Error(ex, $"RequestHandler -> SendRefundReceipt -> MarkingDbManager.Remove error actionId: {orderId}");
                                                }
                                            }

                                            Logger.Info($"RequestHandler SendRefundReceipt actionId: {orderId}, soliq result success json: {JsonConvert.SerializeObject(result.Result)}");
                                            statusCode = 200;
                                            result.Result.fiscalSn = Utils.GetSN();
                                            // GetMultibankReceipt is then called with operation
                                            // type 4 and the refund overload. Its ReceiptSaleId
                                            // comes from RefundInfo.ReceiptSeq, and RefundInfo is
                                            // always set by this point.
                                            responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                                            // MULTIBANK // for Multibank
                                            multibankReceipt = GetMultibankReceipt(4, result.Result, refundReceipt); // send refund receipt
                                            // MULTIBANK 
                                        }
                                        else
                                        {
                                            Logger.Error($"RequestHandler -> FiscalDrive -> SendRefundReceipt -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                            statusCode = 500;
                                            responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                        }
                                        break;
                                    }
                                    // Reached when RefundInfo could not be resolved from the
                                    // database; the 400 response set above is kept.
                                    break;
                                }
                                // Reached when params is null or has no "Receipt" key.
                                statusCode = 400;
                                responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Receipt» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                break;
                            }
                        // Advance receipts take a shorter path: blocked check, exact "Time" parse
                        // and name repair, then the module call. There is no validation, time
                        // correction, duplicate check or MultibankReceipt.
                        case "Api.SendAdvanceReceipt":
                            {
                                if (Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                {
                                    statusCode = 403;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    break;
                                }
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Receipt", out object receiptRawValue))
                                {
                                    Logger.Info($"RequestHandler -> Api.SendAdvanceReceipt -> Receipt rawValue: {JsonConvert.SerializeObject(receiptRawValue)}");

                                    var receipt = JsonConvert.DeserializeObject<Receipt>(receiptRawValue.ToString());
                                    // A missing or differently formatted "Time" throws here, and
                                    // the catch answers 500.
                                    var time = DateTime.ParseExact(JObject.Parse(receiptRawValue.ToString())["Time"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                    receipt.Time = time;

                                    // фикс битой кодировки
                                    foreach (var g in receipt.Items)
                                    {
                                        if (!string.IsNullOrEmpty(g.Name))
                                        {
                                            g.Name = Utils.FixBrokenEncoding(g.Name);
                                        }
                                    }

                                    var receiptJson = JsonConvert.SerializeObject(receipt);
                                    var result = await fiscalDrive.SendAdvanceReceipt(receipt).ConfigureAwait(false);

                                    if (result.Error == null)
                                    {
                                        // Each stored advance row is keyed by a fresh GUID, so the
                                        // same receipt sent twice is fiscalized and stored twice.
                                        var orderId = System.Guid.NewGuid().ToString();
                                        // Unlike the sale and refund rows, no fiscal sign, receipt
                                        // sequence or QR URL is stored here.
                                        Dbs.FiscalDbManager.Insert(new FiscalizedOrder()
                                        {
                                            Method = "SendAdvanceReceipt",
                                            AppletVersion = result.Result.AppletVersion,
                                            TerminalId = result.Result.TerminalID,
                                            DateTime = result.Result.DateTime,
                                            OrderId = orderId,
                                            Json = receiptJson,
                                            IsRefund = false
                                        });

                                        Logger.Info($"RequestHandler SendAdvanceReceipt actionId: {orderId}, soliq result success json: {JsonConvert.SerializeObject(result.Result)}");
                                        statusCode = 200;
                                        result.Result.fiscalSn = Utils.GetSN();
                                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                                    }
                                    else
                                    {
                                        Logger.Error($"RequestHandler -> FiscalDriveAPI -> SendAdvanceReceipt -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                        statusCode = 500;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    break;

                                }
                                statusCode = 400;
                                responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Receipt» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                break;
                            }
                        // Credit receipts follow the same steps as advance receipts. Only the
                        // FiscalDrive method called and the stored Method name differ.
                        case "Api.SendCreditReceipt":
                            {
                                if (Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                                {
                                    statusCode = 403;
                                    responseString = Utils.CreateHttpResponseString(false, statusCode, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    break;
                                }
                                if (jsonRpcRequest.Params != null && jsonRpcRequest.Params.TryGetValue("Receipt", out object receiptRawValue))
                                {
                                    Logger.Info($"RequestHandler -> Api.SendCreditReceipt -> Receipt rawValue: {JsonConvert.SerializeObject(receiptRawValue)}");

                                    var receipt = JsonConvert.DeserializeObject<Receipt>(receiptRawValue.ToString());
                                    var time = DateTime.ParseExact(JObject.Parse(receiptRawValue.ToString())["Time"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                    receipt.Time = time;

                                    // фикс битой кодировки
                                    foreach (var g in receipt.Items)
                                    {
                                        if (!string.IsNullOrEmpty(g.Name))
                                        {
                                            g.Name = Utils.FixBrokenEncoding(g.Name);
                                        }
                                    }

                                    var receiptJson = JsonConvert.SerializeObject(receipt);
                                    var result = await fiscalDrive.SendCreditReceipt(receipt).ConfigureAwait(false);

                                    if (result.Error == null)
                                    {
                                        // As with advance receipts, each success gets a new GUID
                                        // and a row without sign, sequence or QR URL.
                                        var orderId = System.Guid.NewGuid().ToString();
                                        Dbs.FiscalDbManager.Insert(new FiscalizedOrder()
                                        {
                                            Method = "SendCreditReceipt",
                                            AppletVersion = result.Result.AppletVersion,
                                            TerminalId = result.Result.TerminalID,
                                            DateTime = result.Result.DateTime,
                                            OrderId = orderId,
                                            Json = receiptJson,
                                            IsRefund = false
                                        });

                                        Logger.Info($"RequestHandler SendCreditReceipt actionId: {orderId}, soliq result success json: {JsonConvert.SerializeObject(result.Result)}");
                                        statusCode = 200;
                                        result.Result.fiscalSn = Utils.GetSN();
                                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                                    }
                                    else
                                    {
                                        Logger.Error($"RequestHandler -> FiscalDriveAPI -> SendCreditReceipt -> Error: {JsonConvert.SerializeObject(result.Error)}");
                                        statusCode = 500;
                                        responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                    }
                                    break;

                                }
                                statusCode = 400;
                                responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Метод - " + jsonRpcRequest.Method + " Нет ключа «Receipt» в «params»"), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                break;
                            }
                        // Any other method name, a missing one included, answers 400 with the name
                        // echoed in the transliterated message.
                        default:
                            {
                                statusCode = 400;
                                responseString = Utils.CreateHttpResponseString(false, statusCode, Transliter.Translate("Неизвестный метод - " + jsonRpcRequest.Method), null, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // The whole exception, stack trace included, is serialized to the console and the
                // log. It is also sent back as the response data.
                System.Console.WriteLine($"RequestHandler Exception: {JsonConvert.SerializeObject(ex)}");

                Logger.Error($"RequestHandler Exception: {JsonConvert.SerializeObject(ex)}");
                statusCode = 500;
                // The JSON-RPC version and id are echoed only when deserialization succeeded
                // before the failure.
                if (jsonRpcRequest != null)
                {
                    responseString = Utils.CreateHttpResponseString(false, statusCode, ex.Message, ex, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                }
                else
                {
                    responseString = Utils.CreateHttpResponseString(false, statusCode, ex.Message, ex);
                }
            }
            // contentType is always "application/json". multibankReceipt is returned alongside the
            // response for the caller to use.
            return (responseString, multibankReceipt, "application/json", statusCode);
        }

        /// <summary>
        /// Closes the current shift only when it has sales. It reads the current Z report totals
        /// and GetInfo, builds the shift-close payload and calls CloseZReport. On success it clears
        /// MyHttpService.ZReportOpened, syncs reports and prints the totals read before the close.
        /// jsonRpcRequest is used only for its version and id, but it is dereferenced, so callers
        /// must pass one.
        /// </summary>
        public static async Task<(object infoToMultibank, ResultModel<CloseZReportResultModel> closeZReportResult, string responseString, int statusCode)> CloseZReportAsync(JsonRpcRequest jsonRpcRequest, string cashier_name = null, FiscalDriveModels.FiscalDrive fmDriver = null)
        {
            var responseString = "";
            var statusCode = 200;

            // Without a driver, a default FiscalDrive is created and GetInfo is called once first;
            // that result is discarded, and the read that counts follows below.
            if (fmDriver == null)
            {
                fmDriver = new FiscalDrive();
                await fmDriver.GetInfo().ConfigureAwait(false);
            }

            // GetZReportInfo(0) supplies the totals that decide whether a close happens, and that
            // fill the payload and the printout.
            var result = await fmDriver.GetZReportInfo(0).ConfigureAwait(false);
            var info = await fmDriver.GetInfo().ConfigureAwait(false);
            
            Dictionary<string, object> infoToMultibank = null;
            ResultModel<CloseZReportResultModel> closeZReportResult = null;
            
            // Both reads must return a Result; otherwise the error branch runs, with no close and
            // no payload. Inside, the close happens only when cash plus card sales exceed zero.
            // Refund totals are not part of that test, so a shift with only refunds counts as
            // empty.
            if (result.Result != null && info.Result != null)
            {
                // Проверяем, есть ли продажи с момента последнего Z-отчета
                // Можно проверить, что в журнале есть чеки для фискализации
                if (result.Result.TotalSaleCash + result.Result.TotalSaleCard > 0)
                {
                    // Stored contragent info is parsed only when the setting holds text. It
                    // supplies the fallback cashier name.
                    MultibankApiService.ContragentsResponseModel contragentsResponse = null;
                    if (Properties.AppSettings.Default.MultibankContragentsInfo != null && Properties.AppSettings.Default.MultibankContragentsInfo.Length > 0)
                    {
                        contragentsResponse = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(Properties.AppSettings.Default.MultibankContragentsInfo);
                    }
                    // The shift id comes from AppSettings.CurentShiftId, which OpenZReportAsync
                    // saves. An empty Guid is replaced by a new id for this payload only; that id
                    // is not saved.
                    var currentShiftId = Properties.AppSettings.Default.CurentShiftId;
                    if (currentShiftId == System.Guid.Empty)
                    {
                        currentShiftId = System.Guid.NewGuid();
                    }

                    // fm_data copies module counters from the GetInfo read. ReceiptCount feeds
                    // both current_rec_count and receipt_count.
                    var fmData = new Dictionary<string, object>() // это как я понял FiscalInfoEx
                    {
                        ["terminal_id"] = info.Result.TerminalID,
                        ["applet_version"] = info.Result.AppletVersion,
                        ["current_time"] = info.Result.CurrentTime,
                        ["current_rec_seq"] = info.Result.CurrentReceiptSeq,
                        ["current_rec_count"] = info.Result.ReceiptCount,
                        ["receipt_count"] = info.Result.ReceiptCount,
                        ["current_rec_max_count"] = info.Result.ReceiptMaxCount,
                        ["z_report_count"] = info.Result.ZReportCount,
                        ["z_report_max_count"] = info.Result.ZReportMaxCount,
                        ["available_persistent_memory"] = info.Result.AvailablePersistentMemory,
                        ["available_reset_memory"] = info.Result.AvailableResetMemory
                    };

                    // Money fields are totals times 100: cash 150 and card 50 give
                    // module_operation_sum_sales 20000, sum_cash 15000 and sum_card 5000. Returns
                    // add card and cash refunds the same way. The cashier name is the argument,
                    // else the stored contragent name, else an empty string.
                    var zReportData = new Dictionary<string, object>() // это как я понял сам Z-отчет
                    {
                        ["module_operation_type"] = 2,
                        ["receipt_gnk_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["receipt_cashier_name"] = cashier_name != null ? cashier_name : (contragentsResponse != null ? contragentsResponse.name : ""),
                        ["receipt_gnk_terminalid"] = result.Result.TerminalID,
                        ["shift_id"] = currentShiftId,
                        ["receipt_id"] = System.Guid.NewGuid(),
                        ["module_gnk_id"] = result.Result.TerminalID,
                        ["module_operation_shift_id"] = currentShiftId,
                        ["module_operation_sum_sales"] = ((result.Result.TotalSaleCash + result.Result.TotalSaleCard) * 100),
                        ["module_operation_sum_cash"] = result.Result.TotalSaleCash * 100,
                        ["module_operation_sum_card"] = result.Result.TotalSaleCard * 100,
                        ["module_operation_sum_return"] = ((result.Result.TotalRefundCard + result.Result.TotalRefundCash) * 100),
                        ["fm_data"] = fmData,
                        ["receipt_gnk_receiptseq"] = info.Result.ZReportCount.ToString()
                    };

                    // The payload is assigned before CloseZReport runs, so it is returned even
                    // when the close fails; ExecuteAsync queues it only on status 200.
                    infoToMultibank = zReportData;
                    

                    // The actual fiscal close; every step before this one only read data.
                    closeZReportResult = await fmDriver.CloseZReport().ConfigureAwait(false);

                    Logger.Info($"RequestHandler -> CloseZReport: {JsonConvert.SerializeObject(closeZReportResult)}");

                    if (closeZReportResult.Result != null)
                    {
                        // Clearing the flag lets the next OpenZReport call reach the module
                        // instead of being answered from the flag.
                        MyHttpService.ZReportOpened = false;
                        fmDriver.SyncZReports();
                        statusCode = 200;
                        closeZReportResult.Result.fiscalSn = Utils.GetSN();
                        // After the response is built, the totals read before the close are
                        // printed with the heading "Smenani yopish" and cashier_name, which is
                        // null when the caller passed none.
                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", closeZReportResult.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                        // печать отчета
                        Printers.EscPosPrinter.PrintReport(result.Result, "Smenani yopish", cashier_name);
                    }
                    else
                    {
                        statusCode = 500;
                        responseString = Utils.CreateHttpResponseString(false, statusCode, closeZReportResult.Error.Message, closeZReportResult.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                    }
                }
                else
                {
                    // An empty shift is returned as an error result with code 36912, the same code
                    // OpenZReportAsync checks on its error path. The outward answer is still a
                    // success with status 200 and no payload, so nothing is queued.
                    closeZReportResult = new ResultModel<CloseZReportResultModel>()
                    {
                        Error = new JsonRpcResponseErrorModel()
                        {
                            Code = 36912
                        }
                    };
                    Logger.Info($"RequestHandler -> Api.CloseZReport -> FiscalDriveAPI -> ZREPORT IS EMPTY, therefore result is success");
                    statusCode = 200;
                    // The success body for an empty shift has zero serial, document number and
                    // sign, the applet version from GetInfo, and SMO from Utils.GetSN.
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", new
                    {
                        AppletVersion = info.Result.AppletVersion,
                        SerialNumber = 0,
                        DocumentNo = 0,
                        FiscalSign = 0,
                        SMO = Utils.GetSN()
                    }, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                }
            }
            else
            {
                // The returned error is the Z report read's error when there is one, otherwise the
                // GetInfo error.
                closeZReportResult = new ResultModel<CloseZReportResultModel>()
                {
                    Error = result.Error ?? info.Error
                };
                Logger.Error($"RequestHandler -> FiscalDrive -> CloseZReport -> Error: {JsonConvert.SerializeObject(result.Error ?? info.Error)}");
                Console.WriteLine($"RequestHandler -> FiscalDrive -> CloseZReport -> Error: {JsonConvert.SerializeObject(result.Error ?? info.Error)}");

                statusCode = 500;
                // The message comes from the same source. When neither read carries an Error, the
                // response stays empty with status 500.
                if (result.Error != null)
                {
                    responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                }
                else if (info.Error != null)
                {
                    responseString = Utils.CreateHttpResponseString(false, statusCode, info.Error.Message, info.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                }
            }
            return (infoToMultibank, closeZReportResult, responseString, statusCode);
        }

        /// <summary>
        /// Opens a shift under shiftId, or under a new GUID when none is given. On success it sets
        /// MyHttpService.ZReportOpened and builds the shift-open payload from a follow-up GetInfo;
        /// when that read succeeds it also saves the id as AppSettings.CurentShiftId for
        /// CloseZReportAsync. Error code 36912 is answered as success too, but returns no payload
        /// and no info.
        /// </summary>
        public static async Task<(object infoToMultibank, ResultModel<OpenZReportResultModel> openZReportResult, GetInfoResultModel info, string responseString, int statusCode)> OpenZReportAsync(JsonRpcRequest jsonRpcRequest, 
            string cashier_name = null, Guid? shiftId = null, FiscalDriveModels.FiscalDrive fmDriver = null)
        {
            var responseString = "";
            var statusCode = 200;

            // A default driver is used only when the caller passes none; ExecuteAsync always
            // passes its own.
            if(fmDriver == null)
            {
                fmDriver = new FiscalDrive();
            }
            if(shiftId == null)
            {
                shiftId = System.Guid.NewGuid();
            }

            // The first call made. A failure here skips GetInfo and the payload entirely.
            var openZReportResult = await fmDriver.OpenZReport(shiftId.Value).ConfigureAwait(false);
            Logger.Info($"RequestHandler -> FiscalDriveAPI -> OpenZReport: {JsonConvert.SerializeObject(openZReportResult)}");

            FiscalDriveModels.GetInfoResultModel info = null;
            Dictionary<string, object> infoToMultibank = null;
            if (openZReportResult.Result != null)
            {
                // Set before GetInfo runs, so the flag stays set even if the follow-up read fails.
                MyHttpService.ZReportOpened = true;
                statusCode = 200;
                openZReportResult.Result.fiscalSn = Utils.GetSN();
                responseString = Utils.CreateHttpResponseString(true, statusCode, "", openZReportResult.Result, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);

                // This read only feeds the payload and the returned info. If it fails, the error
                // is logged, the success response is unchanged and the payload stays null, so
                // nothing is queued.
                var result = await fmDriver.GetInfo().ConfigureAwait(false);
                if (result.Result != null)
                {
                    info = result.Result;
                    // ZReportShiftWarning.NotifyIfLow receives the fresh info right after the
                    // shift opens.
                    ZReportShiftWarning.NotifyIfLow(info);
                    MultibankApiService.ContragentsResponseModel contragentsResponse = null;
                    if (Properties.AppSettings.Default.MultibankContragentsInfo != null && Properties.AppSettings.Default.MultibankContragentsInfo.Length > 0)
                    {
                        contragentsResponse = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(Properties.AppSettings.Default.MultibankContragentsInfo);
                    }
                    var openTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // Multibank требует идентификатора открытой смены — сохраняем его в AppSettings.CurentShiftId.
                    Properties.AppSettings.Default.CurentShiftId = shiftId.Value;
                    // Saved only when GetInfo succeeded. If that read fails, CurentShiftId keeps
                    // its earlier value, and CloseZReportAsync will use that value.
                    Properties.AppSettings.Default.Save();

                    var receiptId = System.Guid.NewGuid().ToString();
                    // openTime fills receipt_gnk_time, receipt_gnk_datetime and opentime, so all
                    // three agree. Sums are zero, and fm_data is the whole GetInfo result rather
                    // than the hand-picked dictionary CloseZReportAsync builds.
                    var zReportData = new Dictionary<string, object>()
                    {
                        ["module_operation_type"] = 1,
                        ["receipt_gnk_time"] = openTime,
                        ["receipt_cashier_name"] = cashier_name != null ? cashier_name : (contragentsResponse != null ? contragentsResponse.name : ""),
                        ["receipt_gnk_terminalid"] = info.TerminalID,
                        ["shift_id"] = shiftId,
                        ["receipt_id"] = receiptId,
                        ["module_gnk_id"] = info.TerminalID,
                        ["module_gnk_terminalid"] = info.TerminalID,
                        ["receipt_gnk_receiptseq"] = info.ZReportCount.ToString(),
                        ["receipt_gnk_datetime"] = openTime,
                        ["module_operation_shift_id"] = shiftId,
                        ["receipt_gnk_appletversion"] = openZReportResult.Result.AppletVersion,
                        ["opentime"] = openTime,
                        ["force_to_print"] = null,
                        ["lastoperation"] = 1,
                        ["receipt_sum"] = 0,
                        ["module_operation_sum_input"] = 0,
                        ["app"] = new
                        {
                            version = MainWindow.GetAppVersion(),
                            name = MainWindow.GetAppName(),
                            url = MainWindow.GetAppUrl()
                        },
                        ["fm_data"] = info
                    };
                    infoToMultibank = zReportData;
                }
                else if (result.Error != null)
                {
                    Logger.Error($"RequestHandler -> Api.OpenZReport -> FiscalDriveAPI -> GetInfo -> Error: {JsonConvert.SerializeObject(result.Error)}");
                }
            }
            else
            {
                Logger.Error($"RequestHandler -> FiscalDrive -> OpenZReport -> Error: {JsonConvert.SerializeObject(openZReportResult.Error)}");

                // Code 36912 sets the flag and answers 200 with no data, as a successful open
                // would. Any other error answers 500 with the module's message.
                if (openZReportResult.Error.Code == 36912) // Z report opened already
                {
                    MyHttpService.ZReportOpened = true;
                    statusCode = 200;
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                }
                else
                {
                    statusCode = 500;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, openZReportResult.Error.Message, openZReportResult.Error, jsonRpcRequest.JsonRpc, jsonRpcRequest.Id);
                }
            }
            // info is null unless both the open and the follow-up read succeeded.
            return (infoToMultibank, openZReportResult, info, responseString, statusCode);
        }

        /// <summary>
        /// for Multibank
        /// </summary>
        public static MultibankApiService.MultibankReceipt GetMultibankReceipt(int operationType, FiscalReceiptDataResultModel fiscalResult, Receipt fiscalReceipt)
        {
            // Maps a fiscalized sale into a MultibankReceipt. Totals and payments come from the
            // request receipt; terminal, sign, sequence and QR URL from the module result; trade
            // point and cashier names from the stored contragent info. Any exception, including
            // one from the date or item mapping, is logged and turns the result into null, so it
            // never reaches the caller.
            MultibankApiService.MultibankReceipt multibankReceipt = null;
            try
            {
                MultibankApiService.ContragentsResponseModel contragentsResponse = null;
                // Contragent info is used only when the setting holds text; otherwise every field
                // taken from it becomes an empty string.
                if (Properties.AppSettings.Default.MultibankContragentsInfo != null && Properties.AppSettings.Default.MultibankContragentsInfo.Length > 0)
                {
                    contragentsResponse = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(Properties.AppSettings.Default.MultibankContragentsInfo);
                }

                // normalize fiscalResult.DateTime
                string[] formats = { "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss" };
                // The module date is accepted in compact or dashed form. A compact
                // "yyyyMMddHHmmss" value is rewritten as "yyyy-MM-dd HH:mm:ss", and a value
                // matching neither format passes through unchanged.
                var isParsed = DateTime.TryParseExact(fiscalResult.DateTime, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedTime);
                var fiscalResultDateTime = fiscalResult.DateTime;
                if (isParsed)
                {
                    fiscalResultDateTime = parsedTime.ToString("yyyy-MM-dd HH:mm:ss"); 
                }

                // ReceiptSum and ReceiptPayed are cash plus card: 30000 cash and 20000 card give
                // 50000. Discount, change and VAT are fixed at zero. ReceiptId and ShiftId are
                // fresh GUIDs on each call, not AppSettings.CurentShiftId. Item Quantity is Amount
                // divided by 1000, printed with the invariant culture, so Amount 2500 gives "2.5";
                // Price, Amount, VAT and VAT percent use plain ToString.
                multibankReceipt = new MultibankApiService.MultibankReceipt()
                {
                    ModuleOperationType = operationType,
                    ContragentName = contragentsResponse != null ? contragentsResponse.mailbox_contragent_name : "",
                    TradepointName = contragentsResponse != null ? contragentsResponse.tradepoint_name : "",
                    TradepointAddress = contragentsResponse != null ? contragentsResponse.tradepoint_address : "",
                    ReceiptGnkTime = fiscalResultDateTime,
                    ReceiptGnkDatetime = fiscalResultDateTime,
                    ReceiptTin = fiscalReceipt.ExtraInfo != null ? fiscalReceipt.ExtraInfo.TIN : "",
                    ReceiptCashierName = contragentsResponse != null ? contragentsResponse.name : "", // Ответственное лицо
                    ReceiptSum = fiscalReceipt.ReceivedCash + fiscalReceipt.ReceivedCard,
                    ReceiptDiscount = 0.0m,
                    ReceiptPayed = fiscalReceipt.ReceivedCash + fiscalReceipt.ReceivedCard,
                    ReceiptGnkReceivedCash = fiscalReceipt.ReceivedCash,
                    ReceiptGnkReceivedCard = fiscalReceipt.ReceivedCard,
                    ReceiptOdd = 0.0m,
                    ReceiptVat = 0.0,
                    Version = MainWindow.GetAppVersion(),
                    ModuleGnkId = fiscalResult.TerminalID,
                    ModuleGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkFiscalSign = fiscalResult.FiscalSign,
                    ReceiptGnkReceiptSeq = fiscalResult.ReceiptSeq,
                    ReceiptGnkQrCodeUrl = fiscalResult.QRCodeURL,
                    ReceiptId = System.Guid.NewGuid().ToString(),
                    ShiftId = System.Guid.NewGuid().ToString(),
                    ReceiptSaleId = "",
                    Comment = "",
                    ContractorName = "",
                    ClientId = null,
                    AppJson = JsonConvert.SerializeObject(new MultibankApiService.AppInfo()
                    {
                        Version = MainWindow.GetAppVersion(),
                        Name = MainWindow.GetAppName(),
                        Url = MainWindow.GetAppUrl()
                    }),
                    Items = fiscalReceipt.Items.Select(item => new MultibankApiService.ReceiptItem
                    {
                        Name = item.Name,
                        Barcode = item.Barcode,
                        Quantity = (item.Amount / 1000M).ToString(CultureInfo.InvariantCulture),
                        Price = item.Price.ToString(),
                        Amount = item.Amount.ToString(),
                        PerVat = item.VATPercent.ToString(),
                        Vat = item.VAT.ToString(),
                        Returned = 0,
                        Discount = item.Discount,
                        DiscountPer = 0,
                        Mark = false,
                        CommitentTin = item.CommissionInfo != null ? item.CommissionInfo.TIN : "",
                        ClassifierClassCode = item.SPIC,
                        Label = item.Label,
                        VatPercent = item.VATPercent,
                        IsFavourite = false,
                        PriceSetCashbox = false,
                        OwnerType = (int)item.OwnerType,
                        ProductLabel = null,
                        ProductPackage = item.PackageCode,
                        ProductPackageName = "",
                        ProductId = null,
                        ProductExternalId = null
                    }).ToList(),
                };

                // ItemsJson is taken from Items before ParseNestedJsonFields runs, so it holds the
                // mapped list exactly as built above.
                multibankReceipt.ItemsJson = JsonConvert.SerializeObject(multibankReceipt.Items);

                // Заполняем поля, которые в базе хранятся как текстовые JSON-строки (ModuleFmData, ReceiptFmData,...)
                // MultibankReceipt особенный, он сериализуется в JSON для Multibank через JsonSerializerSettings.CamelCasePropertyNamesContractResolver,
                // там JSON-поля обрабатываются отдельно от основных полей класса
                multibankReceipt.ParseNestedJsonFields();
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown; the sale response built earlier is not
                // affected.
                Logger.Error($"RequestHandler -> MultibankReceipt -> Error: {JsonConvert.SerializeObject(ex)}");
                multibankReceipt = null;
            }
            return multibankReceipt;
        }

        /// <summary>
        /// for Multibank
        /// </summary>
        public static MultibankApiService.MultibankReceipt GetMultibankReceipt(int operationType, FiscalReceiptDataResultModel fiscalResult, RefundReceipt refundReceipt)
        {
            // Refund version of the sale mapping, identical except that the amounts come from the
            // refund receipt and ReceiptSaleId is the sale's receipt sequence from RefundInfo.
            // RefundInfo must be set; otherwise the call ends in the catch and returns null.
            MultibankApiService.MultibankReceipt multibankReceipt = null;
            try
            {
                MultibankApiService.ContragentsResponseModel contragentsResponse = null;
                if (Properties.AppSettings.Default.MultibankContragentsInfo != null && Properties.AppSettings.Default.MultibankContragentsInfo.Length > 0)
                {
                    contragentsResponse = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(Properties.AppSettings.Default.MultibankContragentsInfo);
                }

                // normalize fiscalResult.DateTime
                string[] formats = { "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss" };
                // Same date normalization as the sale overload: compact module dates become
                // "yyyy-MM-dd HH:mm:ss", and others pass through unchanged.
                var isParsed = DateTime.TryParseExact(fiscalResult.DateTime, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedTime);
                var fiscalResultDateTime = fiscalResult.DateTime;
                if (isParsed)
                {
                    fiscalResultDateTime = parsedTime.ToString("yyyy-MM-dd HH:mm:ss"); 
                }
                
                // Amounts are still cash plus card as received. What marks this as a refund is the
                // operationType 4 from the caller and the ReceiptSaleId.
                multibankReceipt = new MultibankApiService.MultibankReceipt()
                {
                    ModuleOperationType = operationType,
                    ContragentName = contragentsResponse != null ? contragentsResponse.mailbox_contragent_name : "",
                    TradepointName = contragentsResponse != null ? contragentsResponse.tradepoint_name : "",
                    TradepointAddress = contragentsResponse != null ? contragentsResponse.tradepoint_address : "",
                    ReceiptGnkTime = fiscalResultDateTime,
                    ReceiptGnkDatetime = fiscalResultDateTime,
                    ReceiptTin = refundReceipt.ExtraInfo != null ? refundReceipt.ExtraInfo.TIN : "",
                    ReceiptCashierName = contragentsResponse != null ? contragentsResponse.name : "", // Ответственное лицо
                    ReceiptSum = refundReceipt.ReceivedCash + refundReceipt.ReceivedCard,
                    ReceiptDiscount = 0.0m,
                    ReceiptPayed = refundReceipt.ReceivedCash + refundReceipt.ReceivedCard,
                    ReceiptGnkReceivedCash = refundReceipt.ReceivedCash,
                    ReceiptGnkReceivedCard = refundReceipt.ReceivedCard,
                    ReceiptOdd = 0.0m,
                    ReceiptVat = 0.0,
                    Version = MainWindow.GetAppVersion(),
                    ModuleGnkId = fiscalResult.TerminalID,
                    ModuleGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkFiscalSign = fiscalResult.FiscalSign,
                    ReceiptGnkReceiptSeq = fiscalResult.ReceiptSeq,
                    ReceiptGnkQrCodeUrl = fiscalResult.QRCodeURL,
                    ReceiptId = System.Guid.NewGuid().ToString(),
                    ShiftId = System.Guid.NewGuid().ToString(),
                    ReceiptSaleId = refundReceipt.RefundInfo.ReceiptSeq,
                    Comment = "",
                    ContractorName = "",
                    ClientId = null,
                    AppJson = JsonConvert.SerializeObject(new MultibankApiService.AppInfo()
                    {
                        Version = MainWindow.GetAppVersion(),
                        Name = MainWindow.GetAppName(),
                        Url = MainWindow.GetAppUrl()
                    }),
                    Items = refundReceipt.Items.Select(item => new MultibankApiService.ReceiptItem
                    {
                        Name = item.Name,
                        Barcode = item.Barcode,
                        Quantity = (item.Amount / 1000M).ToString(CultureInfo.InvariantCulture),
                        Price = item.Price.ToString(),
                        Amount = item.Amount.ToString(),
                        PerVat = item.VATPercent.ToString(),
                        Vat = item.VAT.ToString(),
                        Returned = 0,
                        Discount = item.Discount,
                        DiscountPer = 0,
                        Mark = false,
                        CommitentTin = item.CommissionInfo != null ? item.CommissionInfo.TIN : "",
                        ClassifierClassCode = item.SPIC,
                        Label = item.Label,
                        VatPercent = item.VATPercent,
                        IsFavourite = false,
                        PriceSetCashbox = false,
                        OwnerType = (int)item.OwnerType,
                        ProductLabel = null,
                        ProductPackage = item.PackageCode,
                        ProductPackageName = "",
                        ProductId = null,
                        ProductExternalId = null
                    }).ToList(),
                };

                // Serialized from the mapped items before the nested-field step, as in the sale
                // overload.
                multibankReceipt.ItemsJson = JsonConvert.SerializeObject(multibankReceipt.Items);

                // Заполняем поля, которые в базе хранятся как текстовые JSON-строки (ModuleFmData, ReceiptFmData,...)
                // MultibankReceipt особенный, он сериализуется в JSON для Multibank через JsonSerializerSettings.CamelCasePropertyNamesContractResolver,
                // там JSON-поля обрабатываются отдельно от основных полей класса
                multibankReceipt.ParseNestedJsonFields();
            }
            catch (Exception ex)
            {
                // A failure yields null, so ExecuteAsync returns the refund answer with no
                // MultibankReceipt.
                Logger.Error($"RequestHandler -> MultibankReceipt -> Error: {JsonConvert.SerializeObject(ex)}");
                multibankReceipt = null;
            }
            return multibankReceipt;
        }
    }
}
