/*
 * Takes a sale receipt posted as JSON and sends it to the fiscal drive. It records the fiscalized
 * result in the local fiscal database under a fresh GUID and builds a MultibankReceipt describing
 * the sale for the caller. The body is parsed twice: once into Receipt, then again to reread Time
 * with an exact format, which replaces the value the deserializer produced. Contragent details
 * come from the MultibankContragentsInfo setting when it is non-empty; otherwise those fields are
 * blank strings. The tuple is response body, MultibankReceipt, content type and status.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using NorbeRex.Helpers;
using NorbeRex.Models;
using rkeeper.Helpers;
using static NorbeRex.Services.MultibankApiService;
using NorbeRex.FiscalDriveModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorbeRex.Dbs;
using NorbeRex.Properties;

namespace NorbeRex.Handlers
{
    public static class IikoReceiptHandler
    {
        /// <summary>
        /// The MultibankReceipt in the result is null unless the drive returned no error and the
        /// receipt was fully built, so callers must check it.
        /// </summary>
        public static (string, MultibankReceipt, string, int) Execute(HttpListenerRequest request)
        {
            string responseString;
            MultibankReceipt multibankReceipt = null;
            int statusCode = 200;

            try
            {
                string requestContent;

                using (Stream receiveStream = request.InputStream)
                using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                {
                    requestContent = readStream.ReadToEnd();
                }
                
                // Overwrites iiko_receipt.json in the working directory with the raw body on every
                // call, before parsing, so the last body is kept even when it fails to parse.
                System.IO.File.WriteAllText("iiko_receipt.json", requestContent);
                var receipt = JsonConvert.DeserializeObject<Receipt>(requestContent);
                // Time must match yyyy-MM-dd HH:mm:ss exactly under the invariant culture; a
                // missing Time key throws on ToString and any other layout throws a
                // FormatException, both ending as 500.
                var time = DateTime.ParseExact(JObject.Parse(requestContent)["Time"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                receipt.Time = time;

                FiscalDrive fiscalDrive = new FiscalDrive();
                // Result blocks this thread until the asynchronous send finishes; a fault inside
                // it surfaces as an AggregateException and is caught below.
                ResultModel<FiscalReceiptDataResultModel> result = fiscalDrive.SendSaleReceipt(receipt).Result;
                
                // A null Error is the only success test; Result is then read without further null
                // checks.
                if (result.Error == null)
                {
                    // The stored OrderId is a new GUID per sale, unrelated to any id in the
                    // request; the generated value appears in the log line below.
                    var orderId = Guid.NewGuid().ToString();
                    
                    // Method SendSaleReceipt and IsRefund false mark the row as a sale, and Json
                    // keeps the whole raw request body.
                    FiscalDbManager.Insert(new FiscalizedOrder()
                    {
                        Method = "SendSaleReceipt",
                        AppletVersion = result.Result.AppletVersion,
                        TerminalId = result.Result.TerminalID,
                        DateTime = result.Result.DateTime,
                        OrderId = orderId,
                        Json = requestContent,
                        QRCodeURL = result.Result.QRCodeURL,
                        FiscalSign = result.Result.FiscalSign,
                        ReceiptSeq = result.Result.ReceiptSeq,
                        IsRefund = false
                    });
                
                    Logger.Info("IikoReceiptHandler SendSaleReceipt actionId:" + orderId + ", soliq result success json: " + JsonConvert.SerializeObject(result.Result));
                    
                    ContragentsResponseModel contragentsResponseModel = null;

                    if (AppSettings.Default.MultibankContragentsInfo != null &&
                        AppSettings.Default.MultibankContragentsInfo.Length != 0)
                    {
                        contragentsResponseModel =
                            JsonConvert.DeserializeObject<ContragentsResponseModel>(AppSettings.Default
                                .MultibankContragentsInfo);
                    }
                    
                    // The drive's DateTime comes as yyyyMMddHHmmss and is reformatted to the
                    // dashed layout used for both GNK time fields; a null provider means the
                    // current culture, and any other shape throws and yields 500.
                    string dateTime = DateTime.ParseExact(result.Result.DateTime, "yyyyMMddHHmmss", null).ToString("yyyy-MM-dd HH:mm:ss");

                    // ReceiptSum and ReceiptPayed are both cash plus card, with discount, change
                    // and VAT left at 0, e.g. ReceivedCash 5000 and ReceivedCard 15000 give 20000
                    // for each. Each item's Quantity is fixed at "0", its Price, Amount and VAT
                    // are converted with ToString, and ReceiptId and ShiftId are new GUIDs on
                    // every call.
                    multibankReceipt = new MultibankReceipt
                    {
                        ModuleOperationType = 3,
                        ContragentName = contragentsResponseModel != null ?  contragentsResponseModel.mailbox_contragent_name : "",
                        TradepointName = contragentsResponseModel != null ? contragentsResponseModel.tradepoint_name : "",
                        TradepointAddress = contragentsResponseModel != null ? contragentsResponseModel.tradepoint_address : "",
                        ReceiptGnkTime = dateTime,
                        ReceiptGnkDatetime = dateTime,
                        ReceiptTin = contragentsResponseModel != null ? contragentsResponseModel.tin_or_pinfl : "",
                        ReceiptCashierName = contragentsResponseModel != null ? contragentsResponseModel.name : "",
                        ReceiptSum = receipt.ReceivedCard + receipt.ReceivedCash,
                        ReceiptDiscount = 0,
                        ReceiptPayed = receipt.ReceivedCard + receipt.ReceivedCash,
                        ReceiptGnkReceivedCash = receipt.ReceivedCash,
                        ReceiptGnkReceivedCard = receipt.ReceivedCard,
                        ReceiptOdd = 0,
                        ReceiptVat = 0,
                        Version = MainWindow.GetAppVersion(),
                        ModuleGnkId = result.Result.TerminalID,
                        ModuleGnkTerminalId = result.Result.TerminalID,
                        ReceiptGnkTerminalId = result.Result.TerminalID,
                        ReceiptGnkFiscalSign = result.Result.FiscalSign,
                        ReceiptGnkReceiptSeq = result.Result.ReceiptSeq,
                        ReceiptGnkQrCodeUrl = result.Result.QRCodeURL,
                        ReceiptId = Guid.NewGuid().ToString(),
                        ShiftId = Guid.NewGuid().ToString(),
                        ReceiptSaleId = "",
                        Comment = "",
                        ContractorName = "",
                        ClientId = null,
                        AppJson = JsonConvert.SerializeObject(new AppInfo {
                            Version = MainWindow.GetAppVersion(), Name = MainWindow.GetAppName(), Url = MainWindow.GetAppUrl()}),
                        Items = receipt.Items.Select(item => new ReceiptItem
                        {
                            Name = item.Name,
                            Barcode = null,
                            Quantity = "0",
                            Price = item.Price.ToString(),
                            Amount = item.Amount.ToString(),
                            PerVat = "0",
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
                            ProductLabel = item.Label,
                            ProductPackage = item.PackageCode,
                            ProductPackageName = "",
                            ProductId = null,
                            ProductExternalId = null,
                        }).ToList()
                    };

                    // ItemsJson is a snapshot of Items taken at this point, and
                    // ParseNestedJsonFields runs only after both ItemsJson and AppJson are
                    // assigned.
                    multibankReceipt.ItemsJson = JsonConvert.SerializeObject(multibankReceipt.Items);
                    multibankReceipt.ParseNestedJsonFields();

                    statusCode = 200;
                    // The serial is set on the drive's own result object, so the success body is
                    // that object plus fiscalSn.
                    result.Result.fiscalSn = Utils.GetSN();
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", result.Result);
                }
                else
                {
                    // A drive error is answered with 500 and the drive's message and error object,
                    // and multibankReceipt stays null.
                    Logger.Error("IikoReceiptHandler -> SendSaleReceipt -> Error: " + JsonConvert.SerializeObject(result.Error));
                    statusCode = 500;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, result.Error.Message, result.Error);
                }
            }
            catch(Exception ex)
            {
                // The exception goes to both console and log, and the response carries its message
                // and stack trace.
                Console.WriteLine("IikoReceiptHandler -> Exception: " + JsonConvert.SerializeObject(ex));
                Logger.Error("IikoReceiptHandler -> Exception: " + JsonConvert.SerializeObject(ex));
                statusCode = 500;
                responseString = Utils.CreateHttpResponseString(false, statusCode, "Exception: " + ex.Message + ",  trace: " + ex.StackTrace, ex);
            }
            
            return (responseString, multibankReceipt, "application/json", statusCode);
        }
    }
}
