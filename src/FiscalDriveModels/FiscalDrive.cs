/*
 * Routes each fiscal device operation to one of two back ends, chosen by the version number of the
 * selected device: FiscalDriveAPI, a JSON-RPC client over HTTP, for versions below 400, and
 * FiscalDriveService for 400 and above. Every operation, unless it is refused because the cashbox
 * is blocked, first calls ResolveFactoryId to fix the device ID and the version flag, then builds
 * a fresh back-end object for that single call. Most results come back in one ResultModel shape
 * and, on success, carry the serial number from Utils.GetSN and the version flag. Device info is
 * kept for five seconds in a static cache shared by all instances, and that entry is dropped after
 * any operation that changes fiscal data. Opening and closing a Z-report also write a row to the
 * shift journal.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using NorbeRex.Services;

namespace NorbeRex.FiscalDriveModels
{
    /// <summary>
    /// Сервис взаимодействия с фискальным драйвером (DLL или Rust)
    /// </summary>
    public class FiscalDrive: IDisposable
    {
        /// <summary>
        /// Static, so every FiscalDrive instance shares it. Keyed by factory ID, each entry holds
        /// the last successful GetInfo result and the local time it was fetched. Only results with
        /// a non-null Result are stored, so errors are never cached.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (ResultModel<GetInfoResultModel> result, DateTime fetchedAt)> _getInfoCache = new ConcurrentDictionary<string, (ResultModel<GetInfoResultModel> result, DateTime fetchedAt)>();
        /// <summary>
        /// An entry fetched at time t is served up to t+4.999s. From t+5s on, the strict comparison
        /// in GetInfo makes it stale and the device is queried again.
        /// </summary>
        private static readonly TimeSpan GetInfoCacheTtl = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Set by ResolveFactoryId from the driver version: true means FiscalDriveService, false
        /// means FiscalDriveAPI. When no drivers are listed it keeps its previous value, which
        /// starts as false.
        /// </summary>
        private bool useFMVersion0400 = false;
        /// <summary>
        /// May be replaced by ResolveFactoryId on any call. Even a value passed to the constructor
        /// is swapped for the first listed driver if that list does not contain it.
        /// </summary>
        private string _factoryID;

        #region Constructors

        /// <summary>
        /// Leaves the device ID empty, so the first call takes it from settings or from the driver
        /// list.
        /// </summary>
        public FiscalDrive()
        {

        }
        /// <summary>
        /// The given ID is only a preference and is checked against the driver list on every call.
        /// </summary>
        public FiscalDrive(string factoryID)
        {
            _factoryID = factoryID;
        }

        #endregion

        /// <summary>
        /// Если FactoryID не задан, пробуем разрешить из настроек.
        /// Если и там не получилось — берём первый доступный драйвер.
        /// Также определяет версию драйвера для выбора API/Service.
        /// </summary>
        private void ResolveFactoryId()
        {
            // The settings value is used only when no ID was given or one was resolved earlier.
            // After the first call this branch is skipped, because _factoryID then keeps the
            // resolved value.
            if (string.IsNullOrEmpty(_factoryID))
            {
                if (!string.IsNullOrEmpty(Properties.AppSettings.Default.FiscalFactoryId))
                    _factoryID = Properties.AppSettings.Default.FiscalFactoryId;
            }

            // The dictionary values are compared with 400 below. A driver whose value is 300 goes
            // through FiscalDriveAPI, and one whose value is 400 or more goes through
            // FiscalDriveService.
            var drivers = FiscalDriveStateProcessor.FiscalDrives;

            // With an empty driver list, neither the ID nor the flag changes here. The call then
            // proceeds with whatever ID came from the constructor or settings, possibly none.
            if (drivers.Count > 0)
            {
                // Falls back to the first key whenever the wanted ID is missing or unknown, so a
                // device that is no longer listed is replaced silently.
                if (string.IsNullOrEmpty(_factoryID) || !drivers.ContainsKey(_factoryID))
                    _factoryID = drivers.Keys.First();

                // Recomputed on every call, so switching to another driver also switches the back
                // end.
                useFMVersion0400 = drivers[_factoryID] >= 400;
            }
        }

        #region ListFiscalDrives
        /// <summary>
        /// Список фискальных устройств, подключенных к компьютеру
        /// </summary>
        public async Task<ResultModel<ListFiscalDriveResultModel>> ListFiscalDrives()
        {
            // Must run before the branch so that the flag reflects the current driver list.
            ResolveFactoryId();
            ResultModel<ListFiscalDriveResultModel> result = null;

            if (!this.useFMVersion0400)
            {
                result = await new FiscalDriveAPI(_factoryID).ListFiscalDrives();
            }
            else
            {
                // The service result is a collection of items with a FactoryID. Only those IDs are
                // copied into the array form the legacy API returns. A null result or null Result
                // leaves Result null and passes any error through.
                var svcResult = await new FiscalDriveService(_factoryID).ListFiscalDrives();
                result = new ResultModel<ListFiscalDriveResultModel>
                {
                    Result = svcResult?.Result == null ? null : new ListFiscalDriveResultModel
                    {
                        FactoryID = svcResult.Result.Select(s => s.FactoryID).ToArray()
                    },
                    Error = svcResult?.Error,
                    FMVersion0400 = true
                };
            }

            return result;
        }
        #endregion

        #region GetInfo
        /// <summary>
        /// Получить информацию о фискальном устройстве
        /// </summary>
        public async Task<ResultModel<GetInfoResultModel>> GetInfo(bool forceRefresh = false)
        {
            ResolveFactoryId();

            // The cache is used only without forceRefresh and with a resolved ID. Callers that
            // need state right after a change can pass forceRefresh: true.
            if (!forceRefresh
                && !string.IsNullOrEmpty(_factoryID)
                && _getInfoCache.TryGetValue(_factoryID, out var cached)
                && (DateTime.Now - cached.fetchedAt) < GetInfoCacheTtl)
            {
                // Returns the same ResultModel instance that is stored in the cache, so every
                // caller within the five seconds receives that one object.
                return cached.result;
            }

            ResultModel<GetInfoResultModel> result = null;

            if (!this.useFMVersion0400)
            {
                result = await new FiscalDriveAPI(_factoryID).GetInfo();
            }
            else
            {
                result = await new FiscalDriveService(_factoryID).GetInfo();
            }

            // The TIN and serial number are overwritten from local settings and Utils.GetSN,
            // whatever the device reported, before the result is cached.
            if (result?.Result != null)
            {
                result.Result.TIN = Properties.AppSettings.Default.INN;
                result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                result.FMVersion0400 = useFMVersion0400;

                if (!string.IsNullOrEmpty(_factoryID))
                {
                    _getInfoCache[_factoryID] = (result, DateTime.Now);
                }
            }

            return result;
        }

        /// <summary>
        /// Called after every operation that changes the device's fiscal state, so that the next
        /// GetInfo reads fresh data instead of a copy up to five seconds old.
        /// </summary>
        private void InvalidateGetInfoCache()
        {
            if (!string.IsNullOrEmpty(_factoryID))
                _getInfoCache.TryRemove(_factoryID, out _);
        }
        #endregion

        #region GetZReportInfo
        /// <summary>
        /// Информация о Z-отчете
        /// </summary>
        /// <param name="number">
        /// Номер Z-отчета для запроса. По умолчанию 0 - запрос данных по текущему/ранее открытому отчету, если передан 0, значит невозможно определить последний z отчет, нужно делать запрос к БД.
        /// </param>
        /// <returns></returns>
        public async Task<ResultModel<GetZReportInfoResultModel>> GetZReportInfo(int number = 0)
        {
            ResolveFactoryId();

            ResultModel<GetZReportInfoResultModel> result = null;

            if (!this.useFMVersion0400)
            {
                result = await new FiscalDriveAPI(_factoryID).GetZReportInfo(number);
            }
            else
            {
                // For version 400 and above, both GetZReportInfo and GetZReportInfoByNumber make
                // this same service call, with 0 as the first argument and the report number as
                // the second.
                result = await new FiscalDriveService(_factoryID).GetZReportInfo(0, number);
            }

            if (result?.Result != null)
            {
                result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                result.FMVersion0400 = useFMVersion0400;
            }

            return result;
        }

        /// <summary>
        /// Информация о Z-отчете по номеру (не последнем, а конкретном)
        /// </summary>
        /// <param name="number">
        /// Номер Z-отчета для запроса. По умолчанию 0 - запрос данных по текущему/ранее открытому отчету, если передан 0, значит невозможно определить последний z отчет, нужно делать запрос к БД.
        /// </param>
        /// <returns></returns>
        public async Task<ResultModel<GetZReportInfoResultModel>> GetZReportInfoByNumber(int number)
        {
            ResolveFactoryId();

            ResultModel<GetZReportInfoResultModel> result = null;

            if (!this.useFMVersion0400)
            {
                result = await new FiscalDriveAPI(_factoryID).GetZReportInfoByNumber(number);
            }
            else
            {
                result = await new FiscalDriveService(_factoryID).GetZReportInfo(0, number);
            }

            if (result?.Result != null)
            {
                result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                result.FMVersion0400 = useFMVersion0400;
            }

            return result;
        }
        #endregion

        #region OpenZReport
        /// <summary>
        /// Открыть Z-отчет
        /// </summary>
        /// <param name="shiftId">Id смены для журнала смен</param>
        /// <returns></returns>
        public async Task<ResultModel<OpenZReportResultModel>> OpenZReport(Guid shiftId)
        {
            // While the cashbox is blocked in settings, no device call is made. The caller gets
            // error code 999999 with the billing info text.
            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
            {
                ResolveFactoryId();

                // Read before opening, possibly from the cache, only to take the TerminalID for
                // the shift journal row. If this call fails, TerminalID is written as null.
                var info = await GetInfo();
                ResultModel<OpenZReportResultModel> result = null;

                if (!this.useFMVersion0400)
                {
                    result = await new FiscalDriveAPI(_factoryID).OpenZReport();
                }
                else
                {
                    // The service returns a raw string that is turned into a ResultModel by the
                    // string checks in ParseOpenZReportServiceResult. That method never returns
                    // null, so setting the flag here cannot fail.
                    result = ParseOpenZReportServiceResult(await new FiscalDriveService(_factoryID).OpenZReport());
                    result.FMVersion0400 = true;
                }

                // Runs whether or not the open succeeded, so the next GetInfo always asks the
                // device again.
                InvalidateGetInfoCache();

                if (result?.Result != null)
                {
                    result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                    result.FMVersion0400 = useFMVersion0400;

                    // A journal row is written only when the open succeeded. On the service path
                    // the parsed result has no AppletVersion, so that column gets null there.
                    NorbeRex.Dbs.ShiftDbManager.Insert(
                        "OpenZReport", 
                        result.Result.AppletVersion, 
                        info.Result?.TerminalID, 
                        null, 
                        null, 
                        null, 
                        shiftId.ToString());
                }

                return result;
            }
            else
            {
                return new ResultModel<OpenZReportResultModel>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Message = "Касса заблокирована. " + Properties.AppSettings.Default.MultibankCashboxBillingInfo,
                        Code = 999999
                    }
                };
            }
        }
        #endregion

        #region CloseZReport
        /// <summary>
        /// Закрыть Z-отчет
        /// </summary>
        public async Task<ResultModel<CloseZReportResultModel>> CloseZReport()
        {
            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
            {
                ResolveFactoryId();

                // Totals and the full report JSON are read before the close, while the report
                // being closed is still the current one. If this read fails, each of these values
                // is null and is stored as null.
                var zInfo = await GetZReportInfo();
                var totalSaleCash = zInfo?.Result != null ? zInfo.Result.TotalSaleCash.ToString() : null;
                var totalSaleCard = zInfo?.Result != null ? zInfo.Result.TotalSaleCard.ToString() : null;
                var terminalId = zInfo?.Result?.TerminalID;
                var zReportInfoJson = zInfo?.Result != null ? Newtonsoft.Json.JsonConvert.SerializeObject(zInfo.Result) : null;

                ResultModel<CloseZReportResultModel> result = null;

                if (!this.useFMVersion0400)
                {
                    result = await new FiscalDriveAPI(_factoryID).CloseZReport();
                }
                else
                {
                    // Parsed by ParseCloseZReportServiceResult, which also always returns a
                    // non-null ResultModel.
                    result = ParseCloseZReportServiceResult(await new FiscalDriveService(_factoryID).CloseZReport());
                }

                InvalidateGetInfoCache();

                if (result?.Result != null)
                {
                    result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                    result.FMVersion0400 = useFMVersion0400;

                    // Unlike OpenZReport, which gets the shift ID as a parameter, this takes it
                    // from the CurentShiftId setting.
                    NorbeRex.Dbs.ShiftDbManager.Insert(
                        "CloseZReport",
                        result.Result.AppletVersion,
                        terminalId,
                        totalSaleCash,
                        totalSaleCard,
                        zReportInfoJson,
                        Properties.AppSettings.Default.CurentShiftId.ToString());
                }

                return result;
            }
            else
            {
                return new ResultModel<CloseZReportResultModel>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Message = "Касса заблокирована. " + Properties.AppSettings.Default.MultibankCashboxBillingInfo,
                        Code = 999999
                    }
                };
            }
        }
        #endregion

        #region SyncZReports
        /// <summary>
        /// Синхронизация Z-отчетов
        /// </summary>
        public string SyncZReports()
        {
            ResolveFactoryId();

            if (this.useFMVersion0400)
            {
                // Blocks the calling thread until the service call ends. Older drivers have no
                // such operation, so null is returned for them.
                return new FiscalDriveService(_factoryID).SyncZReports().GetAwaiter().GetResult();
            }

            return null;
        }
        #endregion

        #region StateSync
        /// <summary>
        /// Отправка состояния Атола
        /// </summary>
        public async Task<string> StateSync()
        {
            ResolveFactoryId();

            if (this.useFMVersion0400)
            {
                // Returns the service's string as is. For drivers below version 400 the result is
                // null.
                return await new FiscalDriveService(_factoryID).StateSync();
            }

            return null;
        }
        #endregion

        #region SendReceipt
        /// <summary>
        /// Отправить чеки в очереди на отправку в ФН
        /// </summary>
        public async Task<ResultModel<SendReceiptResultModel>> SendReceipt()
        {
            ResolveFactoryId();

            if (!this.useFMVersion0400)
            {
                // On this path FiscalDriveAPI.SendReceipt also records error code 65279 (0xFEFF)
                // as the device being locked, and its GetInfo later reports that in Locked.
                return await new FiscalDriveAPI(_factoryID).SendReceipt();
            }
            else
            {
                // The service's queue sync serves as the same operation for version 400 and above.
                return await new FiscalDriveService(_factoryID).SyncReceipts();
            }
        }
        #endregion

        #region ResendUnsent
        /// <summary>
        /// Повторная отправка неотправленных данных
        /// </summary>
        public async Task<ResultModel<object>> ResendUnsent()
        {
            ResolveFactoryId();

            if (!this.useFMVersion0400)
            {
                return await new FiscalDriveAPI(_factoryID).ResendUnsent();
            }
            else
            {
                var svcResult = await new FiscalDriveService(_factoryID).SyncReceipts();
                // The whole service result object becomes Result, and Error stays null, so
                // service-side errors can only be found inside Result.
                return new ResultModel<object> { Result = svcResult, FMVersion0400 = useFMVersion0400 };
            }
        }
        #endregion

        #region SendSaleReceipt
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendSaleReceipt(Receipt receipt)
        {
            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
            {
                ResolveFactoryId();

                ResultModel<FiscalReceiptDataResultModel> result = null;

                if (!this.useFMVersion0400)
                {
                    result = await new FiscalDriveAPI(_factoryID).SendSaleReceipt(receipt);
                }
                else
                {
                    result = await new FiscalDriveService(_factoryID).SendReceipt(receipt);
                }

                InvalidateGetInfoCache();

                if (result?.Result != null)
                {
                    result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                    result.FMVersion0400 = useFMVersion0400;
                }

                return result;
            }
            else
            {
                return new ResultModel<FiscalReceiptDataResultModel>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Message = "Касса заблокирована. " + Properties.AppSettings.Default.MultibankCashboxBillingInfo,
                        Code = 999999
                    }
                };
            }
        }
        #endregion

        #region SendRefundReceipt
        /// <summary>
        /// Отправить чек возврата
        /// </summary>
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendRefundReceipt(RefundReceipt receipt)
        {
            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
            {
                ResolveFactoryId();

                ResultModel<FiscalReceiptDataResultModel> result = null;

                if (!this.useFMVersion0400)
                {
                    result = await new FiscalDriveAPI(_factoryID).SendRefundReceipt(receipt);
                }
                else
                {
                    result = await new FiscalDriveService(_factoryID).SendReceipt(receipt);
                }

                InvalidateGetInfoCache();

                if (result?.Result != null) 
                {
                    result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                    result.FMVersion0400 = useFMVersion0400;
                }

                return result;
            }
            else
            {
                return new ResultModel<FiscalReceiptDataResultModel>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Message = "Касса заблокирована. " + Properties.AppSettings.Default.MultibankCashboxBillingInfo,
                        Code = 999999
                    }
                };
            }
        }

        /// <summary>
        /// Отправить аванс
        /// </summary>
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendAdvanceReceipt(Receipt receipt)
        {
            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
            {
                ResolveFactoryId();

                ResultModel<FiscalReceiptDataResultModel> result;

                if (!this.useFMVersion0400)
                {
                    // The legacy API returns ReceiptDataResultModel for advance receipts. The
                    // overload taking that type converts it to FiscalReceiptDataResultModel, so
                    // both branches share one result type.
                    result = ConvertToReceiptDataResultModel(await new FiscalDriveAPI(_factoryID).SendAdvanceReceipt(receipt));
                }
                else
                {
                    result = await new FiscalDriveService(_factoryID).SendReceipt(receipt);
                }

                InvalidateGetInfoCache();

                if (result?.Result != null)
                {
                    result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                    result.FMVersion0400 = useFMVersion0400;
                }

                return result;
            }

            // Reached only when the cashbox is blocked, because the branch above always returns.
            return new ResultModel<FiscalReceiptDataResultModel>
            {
                Error = new JsonRpcResponseErrorModel
                {
                    Message = "Касса заблокирована. " + Properties.AppSettings.Default.MultibankCashboxBillingInfo,
                    Code = 999999
                }
            };
        }

        /// <summary>
        /// Отправить зачет аванса
        /// </summary>
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendCreditReceipt(Receipt receipt)
        {
            if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
            {
                ResolveFactoryId();

                ResultModel<FiscalReceiptDataResultModel> result = null;

                if (!this.useFMVersion0400)
                {
                    // Same conversion as for advance receipts, picked by overload resolution on
                    // the argument type.
                    result = ConvertToReceiptDataResultModel(await new FiscalDriveAPI(_factoryID).SendCreditReceipt(receipt));
                }
                else
                {
                    result = await new FiscalDriveService(_factoryID).SendReceipt(receipt);
                }

                InvalidateGetInfoCache();

                if (result?.Result != null)
                {
                    result.Result.fiscalSn = global::rkeeper.Helpers.Utils.GetSN();
                    result.FMVersion0400 = useFMVersion0400;
                }

                return result;
            }
            else
            {
                return new ResultModel<FiscalReceiptDataResultModel>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Message = "Касса заблокирована. " + Properties.AppSettings.Default.MultibankCashboxBillingInfo,
                        Code = 999999
                    }
                };
            }
        }
        #endregion

        #region GetLastRegisteredReceipt
        /// <summary>
        /// Последней зарегистрированный фискальный чек
        /// </summary>
        public async Task<ResultModel<ReceiptDataResultModel>> GetLastRegisteredReceipt()
        {
            ResolveFactoryId();

            if (!this.useFMVersion0400)
            {
                return await new FiscalDriveAPI(_factoryID).GetLastRegisteredReceipt();
            }

            // For drivers of version 400 and above the method returns null rather than a
            // ResultModel, so callers must check the result itself for null.
            return null;
        }
        #endregion

        /// <summary>
        /// Rewrites receipt JSON as plain text, without parsing it. The first pattern unquotes a
        /// numeric ReceiptSeq, so "ReceiptSeq": "42" becomes "ReceiptSeq": 42. A non-numeric value
        /// is left alone.
        /// </summary>
        private static string TransformRefundReceiptJson(string receiptJson)
        {
            receiptJson = System.Text.RegularExpressions.Regex.Replace(
                receiptJson,
                "\"ReceiptSeq\"\\s*:\\s*\"(\\d+)\"",
                "\"ReceiptSeq\": $1");

            // Inserts "Operation": 1 after every "Time" string property that is followed by a
            // comma, so "Time": "x", becomes "Time": "x", "Operation": 1,. A Time that is the last
            // property, with no comma after it, gets nothing.
            receiptJson = System.Text.RegularExpressions.Regex.Replace(
                receiptJson,
                "(\"Time\"\\s*:\\s*\"[^\"]*\"\\s*,)",
                "$1 \"Operation\": 1,");

            // The full transformed JSON goes only to the log. The console gets just a marker line.
            Helpers.Logger.Info("FiscalDrive -> TransformRefundReceiptJson -> Transformed JSON: " + receiptJson);
            System.Console.WriteLine("FiscalDrive -> TransformRefundReceiptJson -> Transformed JSON");

            return receiptJson;
        }

        /// <summary>
        /// Maps the fiscal receipt model to ReceiptDataResultModel. Only AppletVersion, TerminalID,
        /// DateTime and fiscalSn are copied, and the flag is always set to true. fiscalResult must
        /// not be null, because its Result is read without a check.
        /// </summary>
        private static ResultModel<ReceiptDataResultModel> ConvertToReceiptDataResultModel(ResultModel<FiscalReceiptDataResultModel> fiscalResult)
        {
            if (fiscalResult.Result != null)
            {
                return new ResultModel<ReceiptDataResultModel>
                {
                    Result = new ReceiptDataResultModel
                    {
                        AppletVersion = fiscalResult.Result.AppletVersion,
                        TerminalID = fiscalResult.Result.TerminalID,
                        DateTime = fiscalResult.Result.DateTime,
                        fiscalSn = fiscalResult.Result.fiscalSn
                    },
                    Error = null,
                    FMVersion0400 = true
                };
            }
            else
            {
                return new ResultModel<ReceiptDataResultModel>
                {
                    Result = null,
                    Error = fiscalResult.Error,
                    FMVersion0400 = true
                };
            }
        }

        /// <summary>
        /// The reverse mapping, copying the same four fields and setting the flag to false. It is
        /// used for legacy API advance and credit receipts.
        /// </summary>
        private static ResultModel<FiscalReceiptDataResultModel> ConvertToReceiptDataResultModel(ResultModel<ReceiptDataResultModel> fiscalResult)
        {
            if (fiscalResult.Result != null)
            {
                return new ResultModel<FiscalReceiptDataResultModel>
                {
                    Result = new FiscalReceiptDataResultModel
                    {
                        AppletVersion = fiscalResult.Result.AppletVersion,
                        TerminalID = fiscalResult.Result.TerminalID,
                        DateTime = fiscalResult.Result.DateTime,
                        fiscalSn = fiscalResult.Result.fiscalSn
                    },
                    Error = null,
                    FMVersion0400 = false
                };
            }
            else
            {
                return new ResultModel<FiscalReceiptDataResultModel>
                {
                    Result = null,
                    Error = fiscalResult.Error,
                    FMVersion0400 = false
                };
            }
        }

        // === Parsing helpers for legacy v0400 results ===

        private static ResultModel<OpenZReportResultModel> ParseOpenZReportServiceResult(string serviceResultJson)
        {
            try
            {
                // An empty or null reply counts as a failure with code 500, and no Result is
                // produced.
                if (string.IsNullOrEmpty(serviceResultJson))
                {
                    return new ResultModel<OpenZReportResultModel>
                    {
                        Result = null,
                        Error = new JsonRpcResponseErrorModel { Code = 500, Message = "Empty response from FiscalDriveService OpenZReport", Data = null },
                        FMVersion0400 = true
                    };
                }

                // The failure test runs before the success test, so a reply containing "Reason"
                // fails even if it also contains "OK". A reply with "error" fails only when no
                // quoted "OK" is present. For example, {"error":"x"} fails with the raw text as
                // its message.
                if (serviceResultJson.Contains("Reason") || (serviceResultJson.Contains("error") && !serviceResultJson.Contains("\"OK\"")))
                {
                    return new ResultModel<OpenZReportResultModel>
                    {
                        Result = null,
                        Error = new JsonRpcResponseErrorModel { Code = 500, Message = serviceResultJson, Data = null },
                        FMVersion0400 = true
                    };
                }

                // Success is either a quoted "OK" anywhere, such as {"Status":"OK"}, or a reply
                // that is exactly OK after trimming. Anything else, such as done, falls through to
                // the unexpected-format error below.
                if (serviceResultJson.Contains("\"OK\"") || serviceResultJson.Trim() == "OK")
                {
                    // The successful result carries only the serial number. AppletVersion and all
                    // other fields stay null.
                    return new ResultModel<OpenZReportResultModel>
                    {
                        Result = new OpenZReportResultModel
                        {
                            fiscalSn = global::rkeeper.Helpers.Utils.GetSN()
                        },
                        Error = null,
                        FMVersion0400 = true
                    };
                }

                return new ResultModel<OpenZReportResultModel>
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel { Code = 500, Message = "Unexpected response format from FiscalDriveService OpenZReport: " + serviceResultJson, Data = null },
                    FMVersion0400 = true
                };
            }
            catch (Exception ex)
            {
                // Exceptions raised by the string checks become a code 500 error, with the stack
                // trace in Data.
                return new ResultModel<OpenZReportResultModel>
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel { Code = 500, Message = ex.Message, Data = ex.StackTrace },
                    FMVersion0400 = true
                };
            }
        }

        /// <summary>
        /// Same string rules as the OpenZReport parser. The resulting model has only fiscalSn set,
        /// and the counters stay at zero.
        /// </summary>
        private static ResultModel<CloseZReportResultModel> ParseCloseZReportServiceResult(string serviceResultJson)
        {
            try
            {
                if (string.IsNullOrEmpty(serviceResultJson))
                {
                    return new ResultModel<CloseZReportResultModel>
                    {
                        Result = null,
                        Error = new JsonRpcResponseErrorModel { Code = 500, Message = "Empty response from FiscalDriveService CloseZReport", Data = null },
                        FMVersion0400 = true
                    };
                }

                // A reply containing both "error" and a quoted "OK" passes this check and is
                // treated as a success below.
                if (serviceResultJson.Contains("Reason") || (serviceResultJson.Contains("error") && !serviceResultJson.Contains("\"OK\"")))
                {
                    return new ResultModel<CloseZReportResultModel>
                    {
                        Result = null,
                        Error = new JsonRpcResponseErrorModel { Code = 500, Message = serviceResultJson, Data = null },
                        FMVersion0400 = true
                    };
                }

                if (serviceResultJson.Contains("\"OK\"") || serviceResultJson.Trim() == "OK")
                {
                    return new ResultModel<CloseZReportResultModel>
                    {
                        Result = new CloseZReportResultModel
                        {
                            fiscalSn = global::rkeeper.Helpers.Utils.GetSN()
                        },
                        Error = null,
                        FMVersion0400 = true
                    };
                }

                return new ResultModel<CloseZReportResultModel>
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel { Code = 500, Message = "Unexpected response format from FiscalDriveService CloseZReport: " + serviceResultJson, Data = null },
                    FMVersion0400 = true
                };
            }
            catch (Exception ex)
            {
                // Unlike the open parser, this one leaves Data null instead of storing the stack
                // trace.
                return new ResultModel<CloseZReportResultModel>
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel { Code = 500, Message = ex.Message, Data = null },
                    FMVersion0400 = true
                };
            }
        }

        #region IDisposable
        /// <summary>
        /// Освобождение ресурсов (реализация IDisposable)
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }
}
