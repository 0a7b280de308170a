using NorbeRex.Helpers;
using NorbeRex.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NorbeRex.FiscalDriveModels
{
    /// <summary>
    /// Класс для взаимодействия с фискальным драйвером относящемся к версии 0300
    /// </summary>
    public class FiscalDriveAPI: IDisposable
    {
        private static readonly ConcurrentDictionary<string, bool> _lockedFiscalDrives = new ConcurrentDictionary<string, bool>();
        private string url;
        private string _factoryID;
        /// <summary>
        /// Таймаут в секундах при POST запросах в фискальный драйвер
        /// </summary>
        private int timeout = 30;

        /// <summary>
        /// Сервис взаимодействия с фискальным драйвером
        /// </summary>
        public FiscalDriveAPI()
        {
            url = Properties.AppSettings.Default.FiscalDriveApiUrl;
        }
        public FiscalDriveAPI(string factoryID)
        {
            url = Properties.AppSettings.Default.FiscalDriveApiUrl;
            if (!string.IsNullOrEmpty(url))
            {
                // Для локальных запросов (localhost) используем меньший таймаут
                // Для внешних серверов по интернету используем больший
                if (url.Contains("localhost") || url.Contains("127.0.0.1"))
                {
                    this.timeout = 10; // Локальные запросы - быстро, можно сократить таймаут
                }
                // Внешние сервера используют дефолтный таймаут 30 секунд
            }
            _factoryID = factoryID;
        }

        #region ListFiscalDrives
        /// <summary>
        /// Список фискальных устройств, подключенных к компьютеру
        /// </summary>
        public async Task<ResultModel<ListFiscalDriveResultModel>> ListFiscalDrives()
        {
            return await Send<ListFiscalDriveParamModel, ListFiscalDriveResultModel>("Api.ListFiscalDrives", new ListFiscalDriveParamModel());
        }

        /// <summary>
        /// Получить FactoryID не блокируя запрос к фискальному устройству
        /// </summary>
        public async Task<string> GetFiscalFactoryId()
        {
            string factoryId = "";
            var resultListFiscalDrives = await this.ListFiscalDrives();
            var factoryIDs = resultListFiscalDrives?.Result?.FactoryID;
            if (factoryIDs != null && factoryIDs.Length > 0)
            {
                if (!string.IsNullOrEmpty(Properties.AppSettings.Default.FiscalFactoryId))
                {
                    if (Array.Exists(factoryIDs, id => id == Properties.AppSettings.Default.FiscalFactoryId))
                        factoryId = Properties.AppSettings.Default.FiscalFactoryId;
                    else
                        factoryId = factoryIDs[0];
                }
                else
                {
                    factoryId = factoryIDs[0];
                }
            }

            return factoryId;
        }
        #endregion

        #region GetInfo
        /// <summary>
        /// Получить информацию о фискальном устройстве
        /// </summary>
        public async Task<ResultModel<GetInfoResultModel>> GetInfo()
        {
            if (string.IsNullOrEmpty(_factoryID))
            {
                _factoryID = await this.GetFiscalFactoryId();
            }

            var result = await Send<GetInfoParamModel, GetInfoResultModel>("Api.GetInfo", new GetInfoParamModel { FactoryID = _factoryID });
            if (result?.Result != null)
            {
                if (string.IsNullOrEmpty(result.Result.AppletVersion))
                {
                    result.Result.AppletVersion = "0300";
                }
                
                // Добавляем информацию о заблокированном состоянии фискального устройства
                if (_lockedFiscalDrives.ContainsKey(_factoryID))
                {
                    result.Result.Locked = _lockedFiscalDrives[_factoryID];
                }
            }
            
            return result;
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
            return await Send<GetZReportInfoParamModel, GetZReportInfoResultModel>("Api.GetZReportInfo", new GetZReportInfoParamModel { FactoryID = _factoryID, Number = number });
        }

        /// <summary>
        /// Информация о Z-отчете по номеру (не последнем, а конкретном)
        /// </summary>
        /// <param name="number">
        /// Номер Z-отчета для запроса. По умолчанию 0 - запрос данных по текущему/ранее открытому отчету, если передан 0, значит невозможно определить последний z отчет, нужно делать запрос к БД.
        /// </param>
        /// <returns></returns>
        public async Task<ResultModel<GetZReportInfoResultModel>> GetZReportInfoByNumber(int number = 0)
        {
            return await Send<GetZReportInfoParamModel, GetZReportInfoResultModel>("Api.GetZReportInfoByNumber", new GetZReportInfoParamModel { FactoryID = _factoryID, Number = number });
        }
        #endregion

        #region OpenZReport
        /// <summary>
        /// Открыть Z-отчет
        /// </summary>
        public async Task<ResultModel<OpenZReportResultModel>> OpenZReport()
        {
            return await Send<OpenZReportParamModel, OpenZReportResultModel>("Api.OpenZReport", new OpenZReportParamModel { FactoryID = _factoryID, Time = DateTime.Now });
        }
        #endregion

        #region CloseZReport
        /// <summary>
        /// Закрыть Z-отчет
        /// </summary>
        public async Task<ResultModel<CloseZReportResultModel>> CloseZReport()
        {
            return await Send<CloseZReportParamModel, CloseZReportResultModel>("Api.CloseZReport", new CloseZReportParamModel { FactoryID = _factoryID, Time = DateTime.Now });
        }
        #endregion

        #region SendSaleReceipt
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendSaleReceipt(Receipt receipt)
        {
            return await Send<SendReceiptParamModel, FiscalReceiptDataResultModel>("Api.SendSaleReceipt", new SendReceiptParamModel { FactoryID = _factoryID, Receipt = receipt });
        }
        #endregion

        #region SendAdvanceReceipt
        public async Task<ResultModel<ReceiptDataResultModel>> SendAdvanceReceipt(Receipt receipt)
        {
            return await Send<SendReceiptParamModel, ReceiptDataResultModel>("Api.SendAdvanceReceipt", new SendReceiptParamModel { FactoryID = _factoryID, Receipt = receipt });
        }
        #endregion

        #region SendCreditReceipt
        public async Task<ResultModel<ReceiptDataResultModel>> SendCreditReceipt(Receipt receipt)
        {
            return await Send<SendReceiptParamModel, ReceiptDataResultModel>("Api.SendCreditReceipt", new SendReceiptParamModel { FactoryID = _factoryID, Receipt = receipt });
        }
        #endregion

        #region SendRefundReceipt
        /// <summary>
        /// Отправить чек возврата
        /// </summary>
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendRefundReceipt(RefundReceipt receipt)
        {
            return await Send<SendRefundReceiptParamModel, FiscalReceiptDataResultModel>("Api.SendRefundReceipt", new SendRefundReceiptParamModel { FactoryID = _factoryID, Receipt = receipt });
        }
        #endregion

        #region GetLastRegisteredReceipt
        /// <summary>
        /// Последней зарегистрированный фискальный чек
        /// </summary>
        public async Task<ResultModel<ReceiptDataResultModel>> GetLastRegisteredReceipt()
        {
            return await Send<GetLastRegisteredReceiptParamModel, ReceiptDataResultModel>("Api.GetLastRegisteredReceipt", new GetLastRegisteredReceiptParamModel { FactoryID = _factoryID });
        }
        #endregion

        #region SendReceipt
        /// <summary>
        /// Отправить чеки в очереди на отправку в ФН
        /// </summary>
        public async Task<ResultModel<SendReceiptResultModel>> SendReceipt()
        {
            if (string.IsNullOrEmpty(_factoryID))
            {
                _factoryID = await this.GetFiscalFactoryId();
            }

            var result = await Send<GetInfoParamModel, SendReceiptResultModel>("Api.SendReceipt", new GetInfoParamModel { FactoryID = _factoryID });
            
            // Проверяем на ошибку 0xFEFF (фискальное устройство заблокировано)
            if (result.Error != null && result.Error.Code == 65279)
            {
                if (!_lockedFiscalDrives.ContainsKey(_factoryID))
                {
                    _lockedFiscalDrives[_factoryID] = true;
                }
            }
            else if (_lockedFiscalDrives.ContainsKey(_factoryID))
            {
                // Если ошибка не 0xFEFF, сбрасываем состояние блокировки
                _lockedFiscalDrives.TryRemove(_factoryID, out _);
            }
            
            return result;
        }
        #endregion

        #region ResendUnsent
        /// <summary>
        /// Повторная отправка неотправленных данных (синхронизация)
        /// </summary>
        public async Task<ResultModel<object>> ResendUnsent()
        {
            return await Send<GetInfoParamModel, object>("Api.ResendUnsent", new GetInfoParamModel { FactoryID = _factoryID });
        }
        #endregion

        /// <summary>
        /// Отправить запрос в сервис фискального драйвера
        /// </summary>
        /// <param name="method"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        private async Task<ResultModel<R>> Send<T, R>(string method, T param)
        {
            try
            {
                JsonRpcRequestModel<T> request = new JsonRpcRequestModel<T>();
                request.Method = method;
                request.Id = JsonRpcRequestIdHelper.Get();
                request.Params = param;

                JsonRpcResponseModel<R> response = null;

                string requestJson = Newtonsoft.Json.JsonConvert.SerializeObject(request);
                StringContent content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                using (HttpClient httpClient = new HttpClient())
                {
                    // Для локальных запросов используем короткий таймаут
                    // Для внешних серверов используем дефолтный (30 сек)
                    httpClient.Timeout = TimeSpan.FromSeconds(this.timeout);
                    var httpResponse = await httpClient.PostAsync(this.url, content);
                    var responseJson = await httpResponse.Content.ReadAsStringAsync();
                    response = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonRpcResponseModel<R>>(responseJson);
                }

                return new ResultModel<R>
                {
                    Result = response.Result,
                    Error = response.Error
                };
            }
            catch (TaskCanceledException ex)
            {
                // Таймаут или отмена запроса
                Logger.Error(ex, $"FiscalDriveAPI -> {method} -> timeout/cancel. Url: {this.url}, Timeout: {this.timeout}s");
                return new ResultModel<R>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Code = 408,
                        Message = $"Превышено время ожидания ответа FiscalDriveAPI ({this.timeout} сек.)"
                    }
                };
            }
            catch (HttpRequestException ex)
            {
                Logger.Error(ex, $"FiscalDriveAPI -> {method} -> http error. Url: {this.url}");
                return new ResultModel<R>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Code = 503,
                        Message = "FiscalDriveAPI недоступен"
                    }
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"FiscalDriveAPI -> {method}");
                return new ResultModel<R>
                {
                    Error = new JsonRpcResponseErrorModel
                    {
                        Code = 500,
                        Message = ex.Message
                    }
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
