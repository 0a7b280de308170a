/*
 * Talks to a fiscal drive HTTP service whose base URL comes from application settings, posting to
 * routes that list drives, read drive and fiscal memory info, open, close and read Z reports,
 * register receipts and sync stored data, then turns the replies into ResultModel objects or raw
 * strings. Most routes end with the drive factory ID held in _factoryID. That ID comes from the
 * constructor or from GetInfo, which finds it through ListFiscalDrives and GetFiscalFactoryId, so
 * one of those should run before the other calls. Most calls share one HttpClient, which Dispose
 * releases, while GetZReportInfo and SyncFullReceipts each build a short-lived client of their
 * own. GetInfo also saves the applet version that SendReceipt later copies into its results, and
 * it starts StateSync when the drive reports itself locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using NorbeRex.Helpers;
using NorbeRex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using rkeeper.Helpers;

namespace NorbeRex.FiscalDriveModels
{
    /// <summary>
    /// Each instance keeps its own factory ID and HttpClient, so a service for a different drive
    /// needs a new instance, and every instance should be disposed to release its client.
    /// </summary>
    public class FiscalDriveService : IDisposable
    {
        private string url;
        /// <summary>
        /// Null until the second constructor or GetInfo sets it. An empty value makes GetInfo
        /// return a 0xFFFE error, GetFiscalMemoryInfo return null, StateSync return "" and
        /// SendReceipt return its preset 500 error, all without sending a request.
        /// </summary>
        private string _factoryID = null;
        /// <summary>
        /// Shared by every call except GetZReportInfo and SyncFullReceipts. Dispose disposes it and
        /// sets it to null.
        /// </summary>
        private HttpClient _httpClient = new HttpClient();

        public FiscalDriveService()
        {
            this.url = AppSettings.Default.FiscalDriveServiceBaseUrl;
        }

        /// <summary>
        /// Supplying the ID up front lets GetInfo skip drive discovery, because it only runs
        /// discovery when _factoryID is null or empty.
        /// </summary>
        public FiscalDriveService(string factoryID)
        {
            this.url = AppSettings.Default.FiscalDriveServiceBaseUrl;
            this._factoryID = factoryID;
        }

        /// <summary>
        /// Posts an empty body to the list route. A success status deserializes the body as a JSON
        /// array of drives. A failure status becomes an Error with that status code and the raw
        /// body as its message. Any exception becomes code 500 with the exception message. Result
        /// is null whenever Error is set.
        /// </summary>
        public async Task<ResultModel<List<FiscalDrive>>> ListFiscalDrives()
        {
            List<FiscalDrive> terminals = null;
            try
            {
                var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/List";

                var response = await _httpClient.PostAsync(url, new StringContent(""));
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // A body of JSON null deserializes to a null list with no Error, and
                    // GetFiscalFactoryId treats that the same as finding no drives.
                    terminals = JsonConvert.DeserializeObject<List<FiscalDrive>>(content);
                }
                else
                {
                    return new ResultModel<List<FiscalDrive>>()
                    {
                        Result = null,
                        Error = new JsonRpcResponseErrorModel()
                        {
                            Code = (int)response.StatusCode,
                            Message = content
                        }
                    };
                }
            }
            catch(Exception ex)
            {
                return new ResultModel<List<FiscalDrive>>()
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel()
                    {
                        Code = 500,
                        Message = ex.Message
                    }
                };
            }


            return new ResultModel<List<FiscalDrive>>()
            {
                Result = terminals
            };
        }

        /// <summary>
        /// Picks the drive ID used by GetInfo. For example, if the listed IDs are ["A","B"], a
        /// FiscalFactoryId setting of "B" returns "B", while a setting of "C" or an empty setting
        /// returns "A". A failed listing or an empty list returns "".
        /// </summary>
        public async Task<string> GetFiscalFactoryId()
        {
            string factoryId = "";
            // The ?. turns an error result, whose Result is null, into a null array, so listing
            // errors are not reported here and simply end in "".
            var factoryIDs = (await ListFiscalDrives()).Result?.Select(s => s.FactoryID).ToArray();

            if (factoryIDs != null && factoryIDs.Length > 0) {
                if (!String.IsNullOrEmpty(AppSettings.Default.FiscalFactoryId))
                {
                    // Contains compares the strings exactly, so the configured ID must match a
                    // listed ID character for character, including case, or the first drive is
                    // used instead.
                    if (factoryIDs.Contains(AppSettings.Default.FiscalFactoryId))
                    {
                        factoryId = AppSettings.Default.FiscalFactoryId; 
                    }
                    else
                    {
                        factoryId = factoryIDs[0];
                    }
                }
                else
                {
                    factoryId = factoryIDs[0];
                }
            }

            return factoryId;
        }

        /// <summary>
        /// Resolves the factory ID lazily and stores it in the field for the other methods. Because
        /// the check is IsNullOrEmpty, an empty result from discovery is stored but tried again on
        /// the next call. It then posts to the info route, merges the reply with
        /// GetFiscalMemoryInfo, saves the applet version and returns everything as one
        /// GetInfoResultModel.
        /// </summary>
        public async Task<ResultModel<GetInfoResultModel>> GetInfo()
        {
            if (string.IsNullOrEmpty(_factoryID))
            {
                _factoryID = await GetFiscalFactoryId();
            }

            ResultModel<GetInfoResultModel> getInfoResult = null;
            // Starts at 500 and becomes the HTTP status once a response has been read, so an
            // exception thrown after that point is reported with the real status. For example, a
            // 200 reply whose body is JSON null leaves info null, the mapping below throws, and
            // the error code is 200.
            int statusCodeInt = 500;
            try
            {
                if (!String.IsNullOrEmpty(_factoryID))
                {
                    var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/Info/" + _factoryID;
                    Logger.Info("FiscalDriveService -> GetInfo -> URL: " + url);

                    var response =  await _httpClient.PostAsync(url, new StringContent(""));
                    var content = await response.Content.ReadAsStringAsync();
                    // The body is deserialized before the status is recorded, so a non-JSON error
                    // body throws here and the error code stays at 500.
                    var info = JsonConvert.DeserializeObject<FiscalServiceGetInfoResultModel>(content);
                    statusCodeInt = (int) response.StatusCode;
                    Logger.Info($"FiscalDriveService -> GetInfo -> Status Code: {statusCodeInt}");
                    Logger.Info($"FiscalDriveService -> GetInfo -> Response Content: {content}");
                    // Uses the same _factoryID. A null return, caused by failure or by no ID,
                    // turns the counts below into -1 and the receipt sequence into "-1".
                    var terminalStatus = await GetFiscalMemoryInfo();


                    // The maximum counts 800 and 600 are fixed here rather than read from the
                    // drive. CurrentTime is the local machine clock. The memory fields fall back
                    // to 0 and TerminalID falls back to "" when the reply omits them.
                    getInfoResult = new ResultModel<GetInfoResultModel>()
                    {
                        Result = new GetInfoResultModel()
                        {
                            AppletVersion = info.AppletVersion,
                            TerminalID = info.TerminalID ?? "",
                            AvailablePersistentMemory = info.MemoryInfo?.AvailablePersistentMemory ?? 0,
                            AvailableResetMemory = info.MemoryInfo?.AvailableResetMemory ?? 0,
                            AvailableDeselectMemory = info.MemoryInfo?.AvailableDeselectMemory ?? 0,
                            CurrentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            ZReportMaxCount = 800,
                            ReceiptCount = (terminalStatus != null) ? terminalStatus.ReceiptsCount : -1,
                            CurrentReceiptSeq = (terminalStatus != null) ? terminalStatus.ReceiptSeq.ToString() : "-1",
                            ReceiptMaxCount = 600,
                            ZReportCount = (terminalStatus != null) ? terminalStatus.ZReportsCount : -1,
                            Locked = info.Locked,
                            fiscalSn = Utils.GetSN()
                        },
                        Error = null
                    };

                    // Persists the applet version so that SendReceipt, which does not call
                    // GetInfo, can copy it into receipt results.
                    AppSettings.Default.FiscalModuleAppletVersion = info.AppletVersion;
                    AppSettings.Default.Save();
                    
                    Logger.Info($"FiscalDriveService -> GetInfo -> Locked: {info.Locked}");
                    // StateSync is started and not awaited, and its returned string is discarded.
                    // Its own try block catches and logs its errors, so GetInfo returns without
                    // waiting for the sync.
                    if (info.Locked == true) {
                        _ = StateSync();
                    }
                }
                else
                {
                   // Reached when neither the constructor nor discovery produced a factory ID, for
                   // example when the drive list is empty or the list request failed.
                   getInfoResult = new ResultModel<GetInfoResultModel>()
                    {
                        Result = null,
                        Error = new JsonRpcResponseErrorModel()
                        {
                            Code = 0xFFFE,
                            Message = "cannot connect card",
                            Data = ""
                        }
                    };
                } 
            }
            catch(Exception ex)
            {
                // Every exception in the request or in the mapping ends here, and the stack trace
                // goes back to the caller in Data.
                Logger.Error(ex, "FiscalDriveService -> GetInfo");
                
                getInfoResult = new ResultModel<GetInfoResultModel>()
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel()
                    {
                        Code = statusCodeInt,
                        Message = ex.Message,
                        Data = ex.StackTrace
                    }
                };
            }

            return getInfoResult;
        }

        /// <summary>
        /// Reads one Z report summary. The index is sent as the form field Index. The number is not
        /// sent and is only copied into the result's Number. If infoResult carries an Error, that
        /// error is returned without a request, and AppletVersion is taken from infoResult. Passing
        /// no infoResult uses an empty model, so AppletVersion comes back null. _factoryID is used
        /// as it stands and no discovery is run.
        /// </summary>
        public async Task<ResultModel<GetZReportInfoResultModel>> GetZReportInfo(int index = 0, int number = 0, ResultModel<GetInfoResultModel> infoResult = null)
        {
            if (infoResult == null) {
                infoResult = new ResultModel<GetInfoResultModel>
                {
                    Result = new GetInfoResultModel()
                };
            }

            // shiftSummary is only assigned inside the request block, from the reply body, just
            // before the result is mapped from it.
            ShiftSummary shiftSummary = null;
            // Nothing in this method changes this value, so the general catch always reports 500.
            int statusCodeInt = 500;

            try
            {
                if (infoResult != null && infoResult.Error == null)
                {
                    var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/ZReport/Info/" + _factoryID;
                    Logger.Info("FiscalDriveService -> GetZReportInfo -> URL: " + url);

                    // Configure HttpClientHandler
                    using (var handler = new HttpClientHandler())
                    // Create HttpClient
                    using (var client = new HttpClient(handler))                
                    {
                        // This client is disposed together with its handler when the using blocks
                        // end, so the Accept header set here only affects this one request.
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(
                            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        
                        
                        // Create HTTP content
                        using (var content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("Index", index.ToString())
                        }))
                        {
                            Logger.Info("FiscalDriveService -> GetZReportInfo -> Sending HTTP POST request");
                            // Send HTTP POST request
                            var response = await client.PostAsync(url, content);
                            var responseContent = await response.Content.ReadAsStringAsync();

                            // Log the response content and status code
                            Logger.Info($"FiscalDriveService -> GetZReportInfo -> StatusCode: {(int)response.StatusCode} {response.StatusCode}, Response: {responseContent}");

                            // Check if the response was successful
                            if (!response.IsSuccessStatusCode)
                            {
                                // A failure status returns the reason phrase as the message, or
                                // fixed text when the phrase is blank, and puts the raw body in
                                // Data so the service's own error text is kept.
                                return new ResultModel<GetZReportInfoResultModel>
                                {
                                    Result = null,
                                    Error = new JsonRpcResponseErrorModel
                                    {
                                        Code = (int)response.StatusCode,
                                        Message = string.IsNullOrWhiteSpace(response.ReasonPhrase) ? "HTTP request failed" : response.ReasonPhrase,
                                        Data = responseContent
                                    }
                                };
                            }

                            // Deserialize the response content into JObject to determine its type
                            var jsonResponse = JObject.Parse(responseContent);
                            
                            // Tells error replies from report replies by their keys. A "CallLog"
                            // key means an ErrorResponse whose Reason becomes the message. A
                            // lowercase "message" key, which ContainsKey matches case-sensitively,
                            // is read as a CallLogEntry. Anything else is taken as a ShiftSummary.
                            // A body that is not a JSON object makes JObject.Parse throw a
                            // JsonException, which the JSON catch turns into a 400 error.
                            if (jsonResponse.ContainsKey("CallLog")) // Check if it's an error response
                            {
                                var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                                Logger.Info($"FiscalDriveService -> GetZReportInfo -> ErrorResponse: {JsonConvert.SerializeObject(errorResponse)}");
                                return new ResultModel<GetZReportInfoResultModel>
                                {
                                    Result = null, // No valid report data
                                    Error = new JsonRpcResponseErrorModel
                                    {
                                        Code = 400, // Bad Request or specific error code from response
                                        Message = errorResponse != null ? errorResponse.Reason : "Unknown error",
                                        Data = errorResponse
                                    }
                                };
                            } else if (jsonResponse.ContainsKey("message")) // Check if it's an error response
                            {
                                var errorResponse = JsonConvert.DeserializeObject<CallLogEntry>(responseContent);
                                Logger.Info($"FiscalDriveService -> GetZReportInfo -> ErrorResponse: {JsonConvert.SerializeObject(errorResponse)}");
                                return new ResultModel<GetZReportInfoResultModel>
                                {
                                    Result = null, // No valid report data
                                    Error = new JsonRpcResponseErrorModel
                                    {
                                        Code = 400, // Bad Request or specific error code from response
                                        Message = errorResponse != null ? errorResponse.Message : "Unknown error",
                                        Data = errorResponse
                                    }
                                };
                            }
                            
                            // Deserialize the response content into shiftSummary
                            shiftSummary = JsonConvert.DeserializeObject<ShiftSummary>(responseContent);
                            
                            // Each decimal total is cast to long, which drops the fraction toward
                            // zero, so 1234.99 becomes 1234. Count adds sales and refunds, so 10
                            // sales and 2 refunds give 12. OpenTime is blank once the shift has a
                            // CloseTime or when the reply had no open time and it kept
                            // DateTime.MinValue. CloseTime is blank while the shift is open. A
                            // missing TotalVAT, TotalCard or TotalCash object throws here and ends
                            // in the general catch.
                            return new ResultModel<GetZReportInfoResultModel>
                            {
                                Result = new GetZReportInfoResultModel
                                {
                                    AppletVersion = infoResult.Result.AppletVersion,
                                    TotalRefundCount = shiftSummary.TotalRefundCount,
                                    TotalSaleVAT = (long) shiftSummary.TotalVAT.Sale,
                                    TotalSaleCard = (long) shiftSummary.TotalCard.Sale,
                                    Count = shiftSummary.TotalSaleCount + shiftSummary.TotalRefundCount,
                                    TotalRefundCard = (long) shiftSummary.TotalCard.Refund,
                                    FirstReceiptSeq = shiftSummary.FirstReceiptSeq.ToString(),
                                    TotalRefundCash = (long) shiftSummary.TotalCash.Refund,
                                    TotalSaleCash = (long) shiftSummary.TotalCash.Sale,
                                    OpenTime = shiftSummary.CloseTime != null || shiftSummary.OpenTime == DateTime.MinValue ? "" : shiftSummary.OpenTime.ToString("yyyy-MM-dd HH:mm:ss"),
                                    Number = number,
                                    CloseTime = !shiftSummary.CloseTime.HasValue ? "" : shiftSummary.CloseTime.Value.ToString("yyyy-MM-dd HH:mm:ss"),
                                    LastReceiptSeq = shiftSummary.LastReceiptSeq.ToString(),
                                    TotalRefundVAT = (long) shiftSummary.TotalVAT.Refund,
                                    TerminalID = shiftSummary.TerminalID,
                                    TotalSaleCount = shiftSummary.TotalSaleCount,
                                    fiscalSn = Utils.GetSN()
                                },
                                Error = null
                            };
                        }
                    }
                }
                else
                {
                    // Passes the GetInfo failure through, so callers see the original connection
                    // error rather than a new one.
                    return new ResultModel<GetZReportInfoResultModel>
                    {
                        Result = null,
                        Error = infoResult.Error
                    };
                }
            }
            catch (JsonException jsonEx)
            {
                // Handle JSON deserialization errors
                Logger.Error(jsonEx, "FiscalDriveService -> GetZReportInfo");
                // Catches failures in JObject.Parse and in both DeserializeObject calls. The
                // parser's message goes in Data and a fixed message is returned.
                return new ResultModel<GetZReportInfoResultModel>
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel
                    {
                        Code = 400, // Bad Request or specific JSON error code
                        Message = "Failed to parse JSON response",
                        Data = jsonEx.Message
                    }
                };
            } catch (Exception ex)
            {
                // Only the stack trace is logged, but the exception message and stack trace are
                // both returned to the caller.
                Logger.Error($"FiscalDriveService -> GetZReportInfo -> Error Stack Trace: {ex.StackTrace}");

                return new ResultModel<GetZReportInfoResultModel>
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel
                    {
                        Code = statusCodeInt,
                        Message = ex.Message,
                        Data = ex.StackTrace
                    }
                };
            }
        }

        /// <summary>
        /// Returns the drive's counters, or null when there is no factory ID, when any exception
        /// occurs, or when the body is JSON null. The status code is only logged, so any JSON
        /// object body is deserialized, and missing fields keep their zero defaults.
        /// </summary>
        public async Task<TerminalStatus> GetFiscalMemoryInfo()
        {
            TerminalStatus result = null;

            try
            {
                if (!String.IsNullOrEmpty(_factoryID))
                {
                    var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/FiscalMemory/Info/" + _factoryID;
                    Logger.Info("FiscalDriveService -> GetFiscalMemoryInfo -> URL: " + url);

                    var response =  await _httpClient.PostAsync(url, new StringContent(""));
                    var content = await response.Content.ReadAsStringAsync();
                   
                    Logger.Info($"FiscalDriveService -> GetFiscalMemoryInfo -> StatusCode: {response.StatusCode}, Response Content: {content}");

                    result = JsonConvert.DeserializeObject<FiscalDriveService.TerminalStatus>(content);
                }
            }
            catch (Exception e) {
                Logger.Error(e, "FiscalDriveService -> GetFiscalMemoryInfo");
            }

            return result;
        }

        /// <summary>
        /// Returns the raw body whatever the status, "" when there is no factory ID, or the
        /// exception message on failure. GetInfo starts this method without awaiting it whenever
        /// the drive reports Locked.
        /// </summary>
        public async Task<string> StateSync()
        {
            string response_info = "";
            try
            {
                if (!String.IsNullOrEmpty(_factoryID))
                {
                    var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/State/Sync/" + _factoryID;
                    Logger.Info("FiscalDriveService -> StateSync -> URL: " + url);

                    var response =  await _httpClient.PostAsync(url, new StringContent(""));
                    // content holds the pending read task. Reading its Result in the log line
                    // waits for the body, and the next assignment reuses the already completed
                    // value.
                    var content = response.Content.ReadAsStringAsync();
                   
                    Logger.Info($"FiscalDriveService -> StateSync -> StatusCode: {response.StatusCode}, Response Content: {content.Result}");
                    response_info = content.Result;
                }
            }
            catch (Exception e) {
                Logger.Error(e, "FiscalDriveService -> StateSync");
                response_info = e.Message;
            }

            return response_info;
        }

        /// <summary>
        /// Posts DateTime=now to the close route and returns the raw body whatever the status, or
        /// the exception message on failure. It does not check _factoryID, so GetInfo or the ID
        /// constructor has to run first.
        /// </summary>
        public async Task<string> CloseZReport()
        {
            string response_content = null;
            try
            {
                var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/ZReport/Close/" + _factoryID;
                Logger.Info("FiscalDriveService -> CloseZReport -> URL: " + url);            
                
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("DateTime", "now")
                });
                
                var response =  await _httpClient.PostAsync(url, formContent);
                // GetAwaiter().GetResult() rethrows a failed read as the original exception rather
                // than an AggregateException, so the catch returns that exception's own message.
                response_content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                
                Logger.Info($"FiscalDriveService -> CloseZReport -> StatusCode: {(int)response.StatusCode}, Response: {response_content}");
            }
            catch (Exception e)
            {
                Logger.Error(e, "FiscalDriveService -> CloseZReport");
                response_content = e.Message;
            }

            return response_content;
        }

        /// <summary>
        /// Same request shape and return rules as CloseZReport, sent to the open route. The caller
        /// has to read the returned string to tell a success from an error.
        /// </summary>
        public async Task<string> OpenZReport()
        {
            string response_content = null;
            try
            {
                var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/ZReport/Open/" + _factoryID;
                Logger.Info("FiscalDriveService -> OpenZReport -> URL: " + url);            
                
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("DateTime", "now")
                });
                
                var response =  await _httpClient.PostAsync(url, formContent);
                response_content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                
                Logger.Info($"FiscalDriveService -> OpenZReport -> StatusCode: {(int)response.StatusCode}, Response: {response_content}");
            }
            catch (Exception e)
            {
                Logger.Error(e, "FiscalDriveService -> OpenZReport");
                response_content = e.Message;
            }

            return response_content;
        }

        /// <summary>
        /// Asks the service to sync up to the 100 items given in ItemsCount from the Z reports
        /// database route. It returns the raw body or the exception message, and the status code is
        /// only logged.
        /// </summary>
        public async Task<string> SyncZReports()
        {
            string response_content = null;
            try
            {
                var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/DataBase/Files/Sync/ZReports/" + _factoryID;
                Logger.Info("FiscalDriveService -> SyncZReports -> URL: " + url);            
                
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("ItemsCount", "100")
                });
                
                var response =  await _httpClient.PostAsync(url, formContent);
                response_content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                
                Logger.Info($"FiscalDriveService -> SyncZReports -> StatusCode: {(int)response.StatusCode}, Response: {response_content}");
            }
            catch (Exception e)
            {
                Logger.Error(e, "FiscalDriveService -> SyncZReports");
                response_content = e.Message;
            }

            return response_content;
        }
        
        /// <summary>
        /// Registers a receipt in two requests. The first posts the receipt JSON to GetTXID and
        /// gets back a plain integer, and the second posts that TXID to RegisterTXID to get the
        /// fiscal data. The result starts as a generic 500 error, which is what comes back
        /// unchanged when _factoryID is empty.
        /// </summary>
        public async Task<ResultModel<FiscalReceiptDataResultModel>> SendReceipt(Receipt receipt) {
            ResultModel<FiscalReceiptDataResultModel> result = new ResultModel<FiscalReceiptDataResultModel>()
            {
                Error = new JsonRpcResponseErrorModel()
                {
                    Code = 500,
                    Message = "Ошибка при отправке чека",
                    Data = null
                },
                Result = null
            };
            try
            {
                if (!string.IsNullOrEmpty(_factoryID))
                {
                    // Get Unique Transaction ID (TXID)
                    var url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/Receipt/GetTXID/" + _factoryID;
                    Logger.Info("FiscalDriveService -> SendReceipt -> GetTXID -> URL: " + url);

                    // The receipt is turned into a JObject, so RefundInfo.ReceiptSeq can be
                    // rewritten as a JSON number. For example, the string "42" becomes 42. A value
                    // that uint.Parse rejects, such as a negative or non-numeric one, throws and
                    // ends in the outer catch as a 500 error.
                    var receiptJson = JObject.FromObject(receipt);
                    if (receiptJson != null && receiptJson["RefundInfo"] != null) {
                        receiptJson["RefundInfo"]["ReceiptSeq"] = uint.Parse(receiptJson["RefundInfo"]["ReceiptSeq"].ToString());
                    }
                    
                    // Convert Receipt to JSON content
                    var content = new StringContent(receiptJson.ToString(), System.Text.Encoding.UTF8, "application/json");
                                        
                    var response =  await _httpClient.PostAsync(url, content);
                    var contentGetTxid = await response.Content.ReadAsStringAsync();
                    
                    Logger.Info($"FiscalDriveService -> SendReceipt -> GetTXID -> StatusCode: {response.StatusCode}, Response: {contentGetTxid}");
               
                    // Get Unique Transaction ID (TXID) returns text/plain, not json, on error, so the response is read as a string, not as a json object.
                    if (response.IsSuccessStatusCode)
                    {

                        // The body must be a plain integer such as "17", which is sent back as the
                        // form field TXID=17. Any other text makes int.Parse throw, which the
                        // outer catch reports as 500.
                        int txid = int.Parse(contentGetTxid);
                        
                        
                        // Send content TXID
                        url = AppSettings.Default.FiscalDriveServiceBaseUrl + "/FiscalDrive/Receipt/RegisterTXID/" + _factoryID;
                        Logger.Info("FiscalDriveService -> SendReceipt -> RegisterTXID -> URL: " + url);
                        
                        var registerContent = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("TXID", txid.ToString())
                        });
                        
                        var registerResponse = await _httpClient.PostAsync(url, registerContent);
                        var responseString = await registerResponse.Content.ReadAsStringAsync();

                        Logger.Info($"FiscalDriveService -> SendReceipt -> RegisterTXID -> StatusCode: {(int)registerResponse.StatusCode}, Response: {responseString}");
                        

                        // Stays null when the body is empty or is not JSON, so the Reason check
                        // below only applies to JSON replies.
                        JObject jObjContentResult = null;
                        if (!string.IsNullOrEmpty(responseString))
                        {

                            try
                            {
                                jObjContentResult = JObject.Parse(responseString);
                            }
                            catch
                            {
                                // not json format, treat as plain error or text result
                            }
                        }
 
                        // return result
                        if (!registerResponse.IsSuccessStatusCode || jObjContentResult?["Reason"] != null)
                        {
                            // Fails when the status is not a success, or when a success reply
                            // still holds a Reason key. The whole body becomes the message, so
                            // callers see the service's full error text.
                            return new ResultModel<FiscalReceiptDataResultModel>()
                            {
                                Result = null,
                                Error = new JsonRpcResponseErrorModel()
                                {
                                    Code = (int)registerResponse.StatusCode,
                                    Message = responseString,
                                    Data = ""
                                }
                            };
                        }
                        
                        // The DateTime string is stripped of dashes, spaces and colons, so text in
                        // the "yyyy-MM-dd HH:mm:ss" pattern becomes "yyyyMMddHHmmss". A reply
                        // without DateTime makes Replace throw, and the outer catch turns that
                        // into a 500 error.
                        var fiscalReceiptDataResultModel = JsonConvert.DeserializeObject<FiscalReceiptDataResultModel>(responseString);
                        // Comes from the setting saved by GetInfo, so it is empty or out of date
                        // until GetInfo has run successfully.
                        fiscalReceiptDataResultModel.AppletVersion = AppSettings.Default.FiscalModuleAppletVersion;
                        fiscalReceiptDataResultModel.fiscalSn = Utils.GetSN();
                        fiscalReceiptDataResultModel.DateTime = fiscalReceiptDataResultModel.DateTime.Replace("-", "").Replace(" ", "").Replace(":", "");
                        Logger.Info($"FiscalDriveService -> SendReceipt -> FiscalReceiptDataResult: {JsonConvert.SerializeObject(fiscalReceiptDataResultModel)}");
                        
                        result = new ResultModel<FiscalReceiptDataResultModel>()
                        {
                            Result = fiscalReceiptDataResultModel,
                            Error = null
                        };
                    }
                    else
                    {
                        try
                        {
                            // A JSON error body is reduced to its Reason text when it has one. A
                            // plain-text body, or JSON without Reason, is returned unchanged as
                            // the message.
                            var contentObj = JObject.Parse(contentGetTxid);
                            if (contentObj["Reason"] != null) {
                                contentGetTxid = contentObj["Reason"].ToString();
                            }
                        }
                        catch
                        {
                            // not json format, treat as plain error or text result
                        }

                        // return result
                        result = new ResultModel<FiscalReceiptDataResultModel>()
                        {
                            Result = null,
                            Error = new JsonRpcResponseErrorModel()
                            {
                                Code = (int)response.StatusCode,
                                Message = contentGetTxid,
                                Data = ""
                            }
                        };
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "FiscalDriveService -> SendReceipt");
                // Covers transport failures, parse failures of the TXID or the receipt fields, and
                // deserialization errors. It always uses code 500, whatever status was received.
                result = new ResultModel<FiscalReceiptDataResultModel>()
                {
                    Result = null,
                    Error = new JsonRpcResponseErrorModel()
                    {
                        Code = 500,
                        Message = ex.Message,
                        Data = ""
                    }
                };
            }
            
            return result;
        }


        /// <summary>
        /// Asks the full receipts sync route to process up to 10 items through a short-lived client
        /// of its own. Nothing here catches exceptions, so they reach the caller, and the status
        /// and body are only logged.
        /// </summary>
        public async Task SyncFullReceipts()
        {
            var url = AppSettings.Default.FiscalDriveServiceBaseUrl + $"/DataBase/Files/Sync/FullReceipts/" + _factoryID;
            Logger.Info("FiscalDriveService -> SyncFullReceipts -> URL: " + url);
            
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("ItemsCount", "10")
                });
                var response = await httpClient.PostAsync(url, formContent);

                var content = await response.Content.ReadAsStringAsync();
                
                Logger.Info($"FiscalDriveService -> SyncFullReceipts -> StatusCode: {(int)response.StatusCode}, Response: {content}");
            }
        }
        
        
        /// <summary>
        /// Asks the receipts sync route to process one item. A failure status is always reported as
        /// 400, whatever the real code, with the body as the message. A success returns an empty
        /// SendReceiptResultModel, because the body is only logged. Exceptions become code 500.
        /// </summary>
        public async Task<ResultModel<SendReceiptResultModel>> SyncReceipts()
        {
            ResultModel<SendReceiptResultModel> result = null;

            try
            {
                var url = AppSettings.Default.FiscalDriveServiceBaseUrl + $"/DataBase/Files/Sync/Receipts/" + _factoryID;
                Logger.Info("FiscalDriveService -> SyncReceipts -> URL: " + url);

                var registerContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("ItemsCount", "1")
                });

                var response = await _httpClient.PostAsync(url, registerContent);
                var content = await response.Content.ReadAsStringAsync();
                
                Logger.Info($"FiscalDriveService -> SyncReceipts -> StatusCode: {(int)response.StatusCode}, Response: {content}");
                if (!response.IsSuccessStatusCode)
                {
                    result = new ResultModel<SendReceiptResultModel>()
                    {
                        Error = new JsonRpcResponseErrorModel()
                        {
                            Code = 400,
                            Message = content
                        }
                    };
                    return result;
                }
                
                result = new ResultModel<SendReceiptResultModel>()
                {
                    Result = new SendReceiptResultModel()
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "FiscalDriveService -> SyncReceipts");
                result = new ResultModel<SendReceiptResultModel>()
                {
                    Error = new JsonRpcResponseErrorModel()
                    {
                        Code = 500,
                        Message = e.Message
                    }
                };
            }
            return result;
        }

        /// <summary>
        /// The error shape that GetZReportInfo recognizes by its CallLog key, with Reason taken as
        /// the message.
        /// </summary>
        public class ErrorResponse
        {
            public string Reason { get; set; }
            public string Type { get; set; }
            public CallLogEntry[] CallLog { get; set; }
        }

        /// <summary>
        /// Also used on its own for error replies that carry a top-level "message" key. Newtonsoft
        /// binds that key to Message without regard to case.
        /// </summary>
        public class CallLogEntry
        {
            public string Message { get; set; }
        }


        #region Response Models

        /// <summary>
        /// Bound from the info route reply. GetInfo reads AppletVersion, TerminalID, Locked and
        /// MemoryInfo from it.
        /// </summary>
        public class FiscalServiceGetInfoResultModel
        {
            public string AppletVersion { get; set; }
            public string TerminalID { get; set; }
            public string SyncChallenge { get; set; }
            public bool Locked { get; set; }
            public string JCREVersion { get; set; }
            public bool POSLocked { get; set; }
            public bool POSAuth { get; set; }
            public MemoryInfo MemoryInfo { get; set; }
        }

        /// <summary>
        /// When the reply has no memory block, GetInfo reports each of these values as 0.
        /// </summary>
        public class MemoryInfo
        {
            public int AvailablePersistentMemory { get; set; }
            public int AvailableResetMemory { get; set; }
            public int AvailableDeselectMemory { get; set; }
        }

        /// <summary>
        /// One entry of the drive list. Only FactoryID is used, by GetFiscalFactoryId, to choose
        /// the drive.
        /// </summary>
        public class FiscalDrive
        {
            public string ReaderName { get; set; }
            public string ATR { get; set; }
            public string Description { get; set; }
            public string FactoryID { get; set; }
            public string AppletVersion { get; set; }
        }

        /// <summary>
        /// OpenTime is not nullable, so a reply without it keeps DateTime.MinValue, which
        /// GetZReportInfo shows as blank. A null CloseTime marks a shift that is still open.
        /// </summary>
        public class ShiftSummary
        {
            public string TerminalID { get; set; }
            public DateTime OpenTime { get; set; }
            public DateTime? CloseTime { get; set; }
            public int TotalSaleCount { get; set; }
            public int TotalRefundCount { get; set; }
            public PaymentSummary TotalCash { get; set; }
            public PaymentSummary TotalCard { get; set; }
            public PaymentSummary TotalVAT { get; set; }
            
            public int FirstReceiptSeq { get; set; }
            public int LastReceiptSeq { get; set; }
            
        }

        /// <summary>
        /// Decimal amounts that GetZReportInfo casts to long, dropping any fraction.
        /// </summary>
        public class PaymentSummary
        {
            public decimal Sale { get; set; }
            public decimal Refund { get; set; }
        }

        /// <summary>
        /// GetInfo uses ReceiptsCount, ReceiptSeq and ZReportsCount from this reply, and falls back
        /// to -1 values when the whole object is null.
        /// </summary>
        public class TerminalStatus
        {
            public string TerminalID { get; set; }
            public int ReceiptSeq { get; set; }
            public DateTime LastOperationTime { get; set; }
            public int ZReportsCount { get; set; }
            public int ReceiptsCount { get; set; }
            public Accumulator CashAccomulator { get; set; }
            public Accumulator CardAccomulator { get; set; }
            public Accumulator VATAccomulator { get; set; }
        }

        /// <summary>
        /// Net is worked out from the other two values rather than read from the reply. For
        /// example, a Sale of 100.50 and a Refund of 20 give 80.50.
        /// </summary>
        public class Accumulator
        {
            public decimal Sale { get; set; }
            public decimal Refund { get; set; }
            public decimal Net => Sale - Refund;
        }

        #endregion
        
        /// <summary>
        /// Disposes the shared client and clears the field. A second call hits the null field, and
        /// the empty catch swallows that, so repeated Dispose calls do no harm.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _httpClient.Dispose();
                _httpClient = null;
            }
            catch { }
        }
    }
}
