/*
 * Turns fiscal documents posted to the HTTP listener into fiscal drive operations and returns a
 * transliterated JSON reply, an HTTP status code and, for sales and refunds, a MultibankReceipt
 * built from the drive's answer. Execute reads an XML body into a FiscalDocument, while
 * ExecuteConfirm reuses a document cached earlier under its order GUID. Both hand the document to
 * SendToFiscalize, which branches on DocType: a "Receipt" becomes validated items sent as a sale,
 * credit or advance receipt, a "Deletion" becomes a refund linked to the original receipt, and a Z
 * "Report" closes the shift. When item validation reports TasnifNotAvailable, the document and its
 * items stay in MyHttpService.MemoryCache for ten minutes so a later confirm call can submit them
 * without validating again. Results are written through FiscalDbManager, MarkingDbManager and the
 * last-receipt fields of AppSettings.Default, which each request clears first.
 */
using NorbeRex.FiscalDriveModels;
using NorbeRex.Helpers;
using NorbeRex.Models;
using NorbeRex.Models.RKeeperReceiptModels;
using NorbeRex.Services;
using NorbeRex.rkeeper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorbeRex.Properties;
using static NorbeRex.Services.MultibankApiService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using NorbeRex.Dbs;
using ReceiptItem = NorbeRex.Services.MultibankApiService.ReceiptItem;
using MyHttpService = NorbeRex.MXIKService.MyHttpService;
using MenuPropDataType = rkeeper.Menu.MenuPropDataType;
using Transliter = MXIKService.Helpers.Transliter;
using Utils = rkeeper.Helpers.Utils;

namespace NorbeRex.Handlers
{
    /// <summary>
    /// Has no instance state. Requests share the static PINFL lookup, MyHttpService.MemoryCache,
    /// the database managers and AppSettings.Default. Every FiscalDrive call is waited on
    /// synchronously, so a request holds its caller until the drive replies.
    /// </summary>
    public static class RKeeperReceiptHandler
    {
        /// <summary>
        /// Prefix for cache keys that hold a FiscalDocument by its order GUID. SendToFiscalize
        /// writes such an entry when validation reports TasnifNotAvailable, and ExecuteConfirm
        /// reads it back. Both sides must build the key the same way, prefix followed by the GUID
        /// text.
        /// </summary>
        private const string FiscalDocCacheKey = "fiscal_doc_cache_";
        /// <summary>
        /// The PINFL property type is loaded from PropDataTypeManager on the first receipt that
        /// contains the delivery dish. It then stays for the process lifetime. It stays null when
        /// no property has RKPropName "PINFL".
        /// </summary>
        private static MenuPropDataType? pinflPropDataType;
        /// <summary>
        /// Set to true after the first lookup even when nothing matched, so a missing PINFL
        /// property is not queried again on every delivery receipt.
        /// </summary>
        private static bool pinflInitialized;

        /// <summary>
        /// Values of a payment's TypeIndex. They decide which payments add to ReceivedCash and
        /// which to ReceivedCard, and whether a receipt goes out as credit, advance or sale. An
        /// index that is not listed here, such as 6 or 7, counts in neither sum.
        /// </summary>
        private const int CASH = 0;
        private const int NON_CASH = 1;
        private const int NON_CASH_KORP = 2;
        private const int ADVANCE_CASH = 3;
        private const int ADVANCE_NON_CASH = 4;
        private const int CREDIT = 5;
        private const int NON_CASH_SOCIAL = 8;

        /// <summary>
        /// Reads the request body as UTF-8 XML, saves a timestamped copy, deserializes that copy
        /// into a FiscalDocument and passes it to SendToFiscalize. Any exception, whether from
        /// parsing, deserializing or the drive, becomes a 500 reply carrying the message and stack
        /// trace. The reply string is always run through Transliter.Translate, and the content type
        /// is always application/json.
        /// </summary>
        public static (string responseString, MultibankReceipt infoToMultibank, string contentType, int statusCode)
            Execute(HttpListenerRequest request)
        {
            string responseString = "";
            MultibankReceipt infoToMultibank = null;
            int statusCode = (int)HttpStatusCode.InternalServerError;

            try
            {
                // Both last-receipt JSON settings are emptied and saved before any work starts. A
                // request that fails therefore leaves them empty instead of still showing the
                // previous document's result. Only the sale, credit, advance and refund success
                // paths fill them again.
                AppSettings.Default.LastRKeeperReceiptJson = "";
                AppSettings.Default.LastRKeeperDeletionOrRefundReceiptJson = "";
                AppSettings.Default.Save();

                // Read the request body
                string xmlContent;
                using (Stream body = request.InputStream)
                {
                    using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                    {
                        xmlContent = reader.ReadToEnd();
                    }
                }

                // File names use one-second resolution. Two documents that arrive within the same
                // second map to the same path, and the later save overwrites the earlier copy.
                string dirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RKeeperXmlReceipts");
                var filePath = Path.Combine(dirPath, $"rkeeper_receipt_{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss")}.xml");

                Directory.CreateDirectory(dirPath);
                // The raw body goes through the Utils ampersand helper before XDocument.Parse. A
                // body that still is not well-formed XML throws here and ends in the 500 branch
                // below.
                var doc = XDocument.Parse(Utils.FixAmpersands(xmlContent));
                doc.Save(filePath);

                // Deserialization reads the copy just saved to disk, not the in-memory string, so
                // the file must exist at this point. The using declaration keeps that file open
                // until the try block ends.
                var serializer = new XmlSerializer(typeof(FiscalDocument));
                using var fileReader = new StreamReader(filePath);
                var fiscalDocument = (FiscalDocument?)serializer.Deserialize(fileReader);

                // A null document gets a 400 "unknown document" reply. Every non-null document is
                // answered by SendToFiscalize, whatever its DocType.
                if (fiscalDocument != null)
                {
                    Logger.Info("RKeeperReceiptHandler -> DocType: " + fiscalDocument.DocType);
                    infoToMultibank = SendToFiscalize(out responseString, infoToMultibank, out statusCode, fiscalDocument);

                }
                else
                {
                    statusCode = (int)HttpStatusCode.BadRequest;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: Transliter.Translate("Неизвестный документ"));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RKeeperReceiptHandler -> Execute -> Exception");
                statusCode = (int)HttpStatusCode.InternalServerError;
                responseString = Utils.CreateHttpResponseString(false, statusCode, "Exception: " + Transliter.Translate(ex.Message) + ",  trace: " + ex.StackTrace, ex);
            }

            // Translation is applied to the whole finished reply, both error texts and successful
            // receipt JSON, after every branch has set it.
            responseString = Transliter.Translate(responseString);
            return (responseString, infoToMultibank, "application/json", statusCode);
        }

        /// <summary>
        /// Second step for a receipt that was earlier rejected with TasnifNotAvailable. The JSON
        /// body must carry OrderGuid. The document cached under that GUID is processed again with
        /// confirmTasnifStatus set to true. If the field is missing, or the cache entry is gone
        /// because it was never written or is older than ten minutes, the reply is the same 400
        /// "OrderGuid not filled" message.
        /// </summary>
        public static (string responseString, MultibankReceipt infoToMultibank, string contentType, int statusCode) ExecuteConfirm(HttpListenerRequest request)
        {
            string responseString = "";
            MultibankReceipt? infoToMultibank = null;
            int statusCode = (int)HttpStatusCode.InternalServerError;

            try
            {
                AppSettings.Default.LastRKeeperReceiptJson = "";
                AppSettings.Default.LastRKeeperDeletionOrRefundReceiptJson = "";
                AppSettings.Default.Save();

                // Read the request body
                string jsonContent;
                using (Stream body = request.InputStream)
                {
                    using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                    {
                        jsonContent = reader.ReadToEnd();
                    }
                }

                string dirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RKeeperXmlReceipts");
                // The saved file holds the body after the ampersand helper has run, while the
                // JObject below is parsed from the unchanged body.
                string filePath = Path.Combine(dirPath, $"rkeeper_receipt_confirm{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss")}.json");
                Directory.CreateDirectory(dirPath);
                string fixedJson = Utils.FixAmpersands(jsonContent);
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(fixedJson);
                    fs.Write(bytes, 0, bytes.Length);
                }

                FiscalDocument fiscalDocument;
                bool notFound = true;

                // Invalid JSON makes JObject.Parse throw, which leads to the 500 branch. The
                // OrderGuid token is joined to the prefix as its plain text, which matches the key
                // written from Receipt.Order.Guid in SendToFiscalize.
                JObject jObject = JObject.Parse(jsonContent);
                if (jObject != null && jObject["OrderGuid"] != null)
                {
                    var key = FiscalDocCacheKey + jObject["OrderGuid"];
                    MyHttpService.MemoryCache.TryGetValue(key, out fiscalDocument);
                    if (fiscalDocument != null)
                    {
                        notFound = false;
                        Logger.Info("RKeeperReceiptHandler -> DocType: " + fiscalDocument.DocType);
                        // Passing true lets SendToFiscalize reuse the items cached with the
                        // document and skip validation entirely.
                        infoToMultibank = SendToFiscalize(out responseString, infoToMultibank, out statusCode, fiscalDocument, true);
                    }
                }

                // notFound stays true when OrderGuid is absent and also when the cache has no
                // document for it. Both cases get the same 400 reply.
                if (notFound)
                {
                    statusCode = (int)HttpStatusCode.BadRequest;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: Transliter.Translate("Поле OrderGuid не заполнено"));
                }
            }
            catch (Exception ex)
            {
                // The exception is serialized to JSON and written to both the console and the log.
                // The reply then carries its translated message and stack trace.
                Console.WriteLine("RKeeperReceiptHandler -> Exception: " + JsonConvert.SerializeObject(ex));

                Logger.Error("RKeeperReceiptHandler -> Exception: " + JsonConvert.SerializeObject(ex));
                statusCode = (int)HttpStatusCode.InternalServerError;
                responseString = Utils.CreateHttpResponseString(false, statusCode, "Exception: " + Transliter.Translate(ex.Message) + ",  trace: " + ex.StackTrace, ex);
            }
            responseString = Transliter.Translate(responseString);
            return (responseString, infoToMultibank, "application/json", statusCode);
        }

        /// <summary>
        /// Sets responseString and statusCode on every branch. The infoToMultibank argument is
        /// returned unchanged except on the sale and refund success paths, which replace it. Both
        /// callers pass null, so credit, advance, Report and rejected documents always return null.
        /// confirmTasnifStatus only matters for "Receipt" documents and may be reset inside when
        /// cached items are missing.
        /// </summary>
        private static MultibankReceipt? SendToFiscalize(out string responseString, MultibankReceipt? infoToMultibank, out int statusCode, FiscalDocument fiscalDocument, bool confirmTasnifStatus = false)
        {
            if (fiscalDocument.DocType == "Receipt")
            {
                // get pinfl
                var pinfl = fiscalDocument.Header?.CustomProperties?.CustomProps?
                    .Where(f => f.Name == "PINFL")
                    .Select(s => s.Data).FirstOrDefault();

                // The PINFL first comes from the header custom property named literally "PINFL".
                // For receipts that contain an item named exactly as the DeliveryDish setting, it
                // is replaced below: first by the property whose name is the PINFL prop type's
                // GUIDString, which gives null if that property is missing, then by the driver's
                // PINFL when one is found.
                if (!string.IsNullOrEmpty(AppSettings.Default.DeliveryDish) && fiscalDocument.Receipt?.Items != null)
                {
                    if (fiscalDocument.Receipt.Items.Any(a => a.Name == AppSettings.Default.DeliveryDish))
                    {
                        // Lazy one-time load. After it, every delivery receipt uses the stored
                        // result, even if the property list has changed since.
                        if (!pinflInitialized)
                        {
                            PropDataTypeManager propDataTypeManager = new();
                            pinflPropDataType = propDataTypeManager.List().FirstOrDefault(f => f.RKPropName == "PINFL");
                            pinflInitialized = true;
                        }

                        // This reassignment happens whenever the prop type exists. If the header
                        // lacks that GUID-named property, pinfl becomes null even when a literal
                        // "PINFL" property was present.
                        if (pinflPropDataType != null)
                        {
                            pinfl = fiscalDocument.Header?.CustomProperties?.CustomProps?
                                .Where(f => f.Name == pinflPropDataType.GUIDString)
                                .Select(s => s.Data).FirstOrDefault();
                        }

                        // get order id for delivery drivers
                        var orderId = fiscalDocument.Header?.CustomProperties?.CustomProps?
                            .Where(f => f.Name == "DelOrderId")
                            .Select(s => s.Data).FirstOrDefault();

                        // A non-blank DelOrderId triggers a blocking call to
                        // BarakaDeliveryService. A non-blank driver PINFL returned from it takes
                        // priority over both header values, while a blank or null one keeps the
                        // header value.
                        if (!string.IsNullOrWhiteSpace(orderId))
                        {
                            var driverPinfl = BarakaDeliveryService.GetDriverPinflAsync(orderId).GetAwaiter().GetResult();
                            if (!string.IsNullOrWhiteSpace(driverPinfl))
                            {
                                pinfl = driverPinfl;
                            }
                        }
                    }
                }

                // orderGuid may be null here. The items cache key below then becomes the bare
                // "receipt_Items_" prefix, and the ExtraInfo and QR lookups further down are
                // skipped.
                var orderGuid = fiscalDocument?.Receipt?.Order?.Guid;
                var fmDriver = new FiscalDrive();
                // The shift is opened before validation, so a receipt that is later rejected can
                // still leave a new shift open. The return value is true only when a shift was
                // opened by this call, and it moves the receipt time five seconds forward.
                bool isOpenNewShift = OpenShiftIfClosed(fmDriver);
                var errors = new StringBuilder();
                // All() requires every payment to be of that kind, so mixing advance and cash
                // payments yields a plain sale. With an empty PaymentList both flags are true, and
                // because credit is tested first, such a receipt is sent as credit.
                var isContainAdvance = fiscalDocument.Receipt.Payments.PaymentList.All(a => a.TypeIndex == ADVANCE_CASH || a.TypeIndex == ADVANCE_NON_CASH);
                var isContainCredit = fiscalDocument.Receipt.Payments.PaymentList.All(a => a.TypeIndex == CREDIT);
                bool tasnifNotAvailable = false;
                // Cash covers CASH, ADVANCE_CASH and CREDIT, and card covers the three non-cash
                // kinds plus ADVANCE_NON_CASH. For example, payments of 50000 cash and 30000
                // corporate card give ReceivedCash 50000 and ReceivedCard 30000.
                long receivedCash = fiscalDocument.Receipt.Payments.PaymentList
                    .Where(p => p.TypeIndex == CASH || p.TypeIndex == ADVANCE_CASH || p.TypeIndex == CREDIT)
                    .Sum(s => s.Value);
                long receivedCard = fiscalDocument.Receipt.Payments.PaymentList
                    .Where(p => p.TypeIndex == NON_CASH || p.TypeIndex == NON_CASH_KORP || p.TypeIndex == NON_CASH_SOCIAL || p.TypeIndex == ADVANCE_NON_CASH)
                    .Sum(s => s.Value);

                // The whole build-and-validate block runs unless this is a confirm call and the
                // items are still cached. On a cache hit, errors stays empty and the cached items
                // go straight to submission. On a miss, the flag is reset to false, so the rebuilt
                // items are validated as on a first attempt.
                var cacheKey = $"receipt_Items_" + orderGuid;
                List<FiscalDriveModels.Item> items;
                if (!confirmTasnifStatus ||
                    !MyHttpService.MemoryCache.TryGetValue(cacheKey, out items))
                {
                    confirmTasnifStatus = false;
                    items = new List<FiscalDriveModels.Item>(); 
                    // delta takes the sum of item Values and subtracts both item-level and
                    // receipt-level DiscInfo sums. Discounts are negative, so they add back. For
                    // example, items worth 100000 with one receipt DiscInfo of -10000 give delta
                    // 110000 and a discountPercent of -1/11.
                    decimal totalPricePerOne = fiscalDocument.Receipt.Items.Sum(item => item.Value);
                    decimal discountInfoSum = fiscalDocument.Receipt.Items
                        .Where(item => item.DiscInfos != null)
                        .SelectMany(item => item.DiscInfos!)
                        .Sum(d => d.Value);
                    // Receipt-level DiscInfos are summed without a null filter, unlike the
                    // item-level ones above, so DiscInfos on the receipt must be non-null.
                    decimal receiptItselfDiscounts = fiscalDocument.Receipt.DiscInfos.Sum(d => d.Value);


                    decimal delta = totalPricePerOne - discountInfoSum - receiptItselfDiscounts;
                    // discountPercent is the net receipt-level adjustment relative to delta.
                    // GetReceiptItem divides each item's value by one plus this ratio to scale it
                    // back up.
                    decimal discountPercent = receiptItselfDiscounts == decimal.Zero ?
                        decimal.Zero : receiptItselfDiscounts / delta;
                    decimal originalPriceSum = delta;
                    // Receipt-level DiscInfos are split by sign. Negative values are discounts,
                    // spread over items in proportion to value. Positive values are markups,
                    // either spread per unit or sent as a separate item.
                    var receiptDiscount = fiscalDocument.Receipt.DiscInfos.Where(w => w.Value < decimal.Zero).Sum(d => d.Value);
                    var receiptMarkup = fiscalDocument.Receipt.DiscInfos.Where(w => w.Value > decimal.Zero).Sum(d => d.Value);

                    var isPreferentialTaxRate = false;
                    // Leaving any one of the three MARKUP settings empty sends the receipt markup
                    // into the item prices instead of a separate markup line. The flag is named
                    // isPreferentialTaxRate but depends only on these settings.
                    if (string.IsNullOrEmpty(AppSettings.Default.MARKUP_NAME) ||
                        string.IsNullOrEmpty(AppSettings.Default.MARKUP_MXIK_CODE) ||
                        string.IsNullOrEmpty(AppSettings.Default.MARKUP_PACKAGE_CODE))
                    {
                        isPreferentialTaxRate = true;
                    }

                    // Quantities are in thousandths of a unit, as the Amount/1000 conversion for
                    // Multibank shows. A markup of 5000 over two items of quantity 1000 gives
                    // count 2000 and markupToDish 2.5, which adds 2500 to each item.
                    var count = fiscalDocument.Receipt.Items.Sum(s => s.Quantity);
                    var markupToDish = isPreferentialTaxRate ? receiptMarkup / count : 0;
                    // This division always runs. A receipt whose delta is zero throws
                    // DivideByZeroException and ends as a 500 from Execute's catch. With the
                    // earlier example, -10000 / 110000 gives the same -1/11 as discountPercent.
                    var discountPerToDish = receiptDiscount / originalPriceSum;
                    Logger.Info($"RKeeperReceiptHandler -> receiptItselfDiscounts: {receiptDiscount}");
                    Logger.Info($"RKeeperReceiptHandler -> receiptItselfDiscounts: {receiptMarkup}");
                    Logger.Info($"RKeeperReceiptHandler -> delta: {discountInfoSum}");
                    Logger.Info($"RKeeperReceiptHandler -> totalPricePerOne: {totalPricePerOne}");
                    Logger.Info($"RKeeperReceiptHandler -> originalPriceSum: {originalPriceSum}");
                    Logger.Info($"RKeeperReceiptHandler -> discountPercent: {discountPercent}");

                    for (int i = 0; i < fiscalDocument.Receipt.Items.Count; i++)
                    {
                        var myItem = fiscalDocument.Receipt.Items[i];


                        // Lines with zero or negative quantity are dropped completely. They are
                        // neither validated nor sent to the drive.
                        if (myItem.Quantity > 0) 
                        {
                            var item = GetReceiptItem(markupToDish, discountPerToDish, discountPercent, myItem);
                            
                            // Устанавливаем CommissionInfo для доставочного блюда, если PINFL был получен
                            if (!string.IsNullOrEmpty(pinfl) && 
                                item.Name == AppSettings.Default.DeliveryDish)
                            {
                                // The delivery PINFL goes only to the delivery dish line. It is
                                // skipped if that line already has a commission TIN from
                                // GENComTin, so an existing commission TIN is kept. Matching uses
                                // the item name after the encoding helper in Utils has run.
                                if (string.IsNullOrEmpty(item.CommissionInfo?.TIN))
                                {
                                    item.CommissionInfo = new CommissionInfo { PINFL = pinfl };
                                }
                            }
                            
                            items.Add(item);
                        }
                    }

                    // A separate markup line is added only when all three MARKUP settings are
                    // present. Its VAT is the share already included in the markup. With TAX 12
                    // and a markup of 11200, 11200 / 1.12 = 10000, so VAT is 1200. Amount 1000
                    // stands for one unit in thousandths.
                    if (receiptMarkup > decimal.Zero && !isPreferentialTaxRate)
                    {
                        var vatPercent = AppSettings.Default.TAX;
                        var vat = Math.Round(receiptMarkup - receiptMarkup / (decimal.One + vatPercent / new decimal(100)),
                            2, MidpointRounding.AwayFromZero);
                        // Owner type defaults to 1. A MARKUP_OWNER_TYPE setting that fails to
                        // parse leaves 0, because long.TryParse writes zero on failure.
                        long ownerType = 1;
                        if (!string.IsNullOrEmpty(AppSettings.Default.MARKUP_OWNER_TYPE))
                        {
                            long.TryParse(AppSettings.Default.MARKUP_OWNER_TYPE, out ownerType);
                        }

                        var item = new FiscalDriveModels.Item()
                        {
                            ItemId = Transliter.Translate(AppSettings.Default.MARKUP_NAME),
                            Name = AppSettings.Default.MARKUP_NAME,
                            SPIC = AppSettings.Default.MARKUP_MXIK_CODE,
                            PackageCode = AppSettings.Default.MARKUP_PACKAGE_CODE,
                            OwnerType = ownerType,
                            VAT = (long)vat,
                            VATPercent = vatPercent,
                            Amount = 1000,
                            Price = (long)receiptMarkup
                        };
                        items.Add(item);
                    }

                    // ValidateItems gets the received cash and the confirm flag, which is always
                    // false here. It returns accumulated error text and whether TasnifNotAvailable
                    // was the cause.
                    var result = ReceiptItemValidator.ValidateItems(items, receivedCash, confirmTasnifStatus);
                    errors.Append(result.Errors);
                    tasnifNotAvailable = result.TasnifNotAvailable;
                }





                // Validation errors answer with status 200 and a failure body, not an HTTP error.
                // Only when TasnifNotAvailable is set are the document and the built items cached
                // for ten minutes, so ExecuteConfirm can send them later. Receipt.Order.Guid is
                // read directly here and must be present.
                if (errors.Length > 0)
                {
                    if (tasnifNotAvailable)
                    {
                        var key = FiscalDocCacheKey + fiscalDocument.Receipt.Order.Guid;
                        MyHttpService.MemoryCache.Set(key, fiscalDocument, TimeSpan.FromMinutes(10));
                        MyHttpService.MemoryCache.Set(cacheKey, items, TimeSpan.FromMinutes(10));
                    }
                    
                    
                    Logger.Error($"проверка ИКПУ 1: {errors}");
                    var errorMessage = Transliter.Translate(errors.ToString());
                    // One trailing newline, as validation errors end with it, is removed so the
                    // message does not end in a blank line.
                    if (errorMessage.EndsWith(Environment.NewLine))
                    {
                        errorMessage = errorMessage.Substring(0, errorMessage.Length - Environment.NewLine.Length);
                    }

                    statusCode = (int)HttpStatusCode.OK;
                    // The first attempt uses CreateHttpResponseStringWithTasnifCheck, which also
                    // carries the TasnifNotAvailable flag so the caller can offer a confirm step.
                    if (!confirmTasnifStatus)
                    {
                        responseString = Utils.CreateHttpResponseStringWithTasnifCheck(false, statusCode, errorMessage, tasnifNotAvailable);
                    }
                    else
                    {
                        responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: errorMessage);
                    }

                    Logger.Error("проверка ИКПУ 2: " + responseString);
                }

                else
                {
                    // ExtraInfo.Other holds an MD5 hash of the drive serial number joined to the
                    // OTHER_TAG setting with "#", not the raw values.
                    var cashierHash = Utils.GetSN() + "#" + AppSettings.Default.OTHER_TAG;

                    // Right after a new shift is opened, the receipt is dated five seconds ahead.
                    // SendSaleReceipt later moves the time to now if that moment has already
                    // passed.
                    var fiscalReceipt = new Receipt
                    {
                        Time = isOpenNewShift ? DateTime.Now.AddSeconds(5) : DateTime.Now,
                        ReceivedCash = receivedCash,
                        ReceivedCard = receivedCard,
                        Location = Utils.GetLocation(),
                        Items = items,
                        ExtraInfo = new ExtraInfo
                        {
                            TIN = AppSettings.Default.INN,
                            Other = MD5Helper.MD5Hash(cashierHash)
                        },
                    };

                    // --- ExtraInfo uchun: CustomProp yoki Payment orqali ---
                    bool extraInfoSet = false;
                    // Card details cached by ExtraInfoHandler under its CACHE_KEY plus the order
                    // GUID take priority. Only CardType, CardNumber and PPTID are copied, so the
                    // TIN and Other set above are kept.
                    if (!string.IsNullOrEmpty(orderGuid))
                    {
                        string customPropKey = ExtraInfoHandler.CACHE_KEY + orderGuid;
                        ExtraInfo? customProp;
                        if (MyHttpService.MemoryCache.TryGetValue(customPropKey, out customProp))
                        {
                            extraInfoSet = true;

                            fiscalReceipt.ExtraInfo.CardType = customProp.CardType;
                            fiscalReceipt.ExtraInfo.CardNumber = customProp.CardNumber;
                            fiscalReceipt.ExtraInfo.PPTID = customProp.PPTID;
                            
                        }
                    }

                    // Without a cached ExtraInfo, the card type is derived from payments that have
                    // a positive value: 1 for a corporate card, 3 for a social card. Corporate is
                    // checked first, so a receipt with both is marked 1. Otherwise CardType keeps
                    // its default.
                    if (!extraInfoSet)
                    {
                        if (fiscalDocument.Receipt.Payments.PaymentList.Any(a => a.Value > 0 && a.TypeIndex == NON_CASH_KORP))
                        {
                            fiscalReceipt.ExtraInfo.CardType = 1;
                        }
                        else if (fiscalDocument.Receipt.Payments.PaymentList.Any(a => a.Value > 0 && a.TypeIndex == NON_CASH_SOCIAL))
                        {
                            fiscalReceipt.ExtraInfo.CardType = 3;
                        }
                    }

                    // A QR payment stored in the database for this order adds its ID, provider and
                    // phone to ExtraInfo. The same record is passed on so SendSaleReceipt can
                    // store its receipt UUID.
                    RahmatQRPayment? rahmatQRPayment = null;
                    if (!string.IsNullOrEmpty(orderGuid))
                    {
                        rahmatQRPayment = FiscalDbManager.GetRahmatQRByOrderId(orderGuid);
                        if (rahmatQRPayment != null)
                        {
                            fiscalReceipt.ExtraInfo.QRPaymentID = rahmatQRPayment.QRPaymentID;
                            fiscalReceipt.ExtraInfo.QRPaymentProvider = rahmatQRPayment.QRPaymentProvider;
                            fiscalReceipt.ExtraInfo.PhoneNumber = rahmatQRPayment.Phone;
                        }
                    }

                    // Credit takes priority over advance, and anything mixed goes out as a sale.
                    // Only the sale path returns a MultibankReceipt, records an upsert and
                    // registers marking codes.
                    if (isContainCredit)
                    {
                        SendCreditReceipt(out responseString, out statusCode, fiscalDocument, fiscalReceipt, fmDriver);
                    }
                    else if (isContainAdvance)
                    {
                        SendAdvanceReceipt(out responseString, out statusCode, fiscalDocument, fiscalReceipt, fmDriver);
                    }
                    else
                    {
                        infoToMultibank = SendSaleReceipt(out responseString, out statusCode, fiscalDocument, fiscalReceipt, rahmatQRPayment, fmDriver);
                    }
                }
            }
            else if (fiscalDocument.DocType == "Deletion")
            {
                // A refund needs LinkReceipt. Its GlobalFiscalId is HTML-decoded so that encoded
                // ampersands separate query parameters again. Parameters t, r, s and c are read in
                // any case. For "...?t=T1&r=15&s=777&c=X" the result is terminal T1, sequence 15,
                // sign 777 and date-time X. A trailing quote on any value is trimmed.
                if (fiscalDocument.LinkReceipt != null)
                {
                    Guid orderId = Guid.Empty;
                    var globalFiscalId = fiscalDocument.LinkReceipt.GlobalFiscalId;
                    var decodedFiscalId = System.Net.WebUtility.HtmlDecode(globalFiscalId);

                    Match terminalMatch = Regex.Match(decodedFiscalId, @"[?&]t=([^&]+)", RegexOptions.IgnoreCase);
                    Match receiptSeqMatch = Regex.Match(decodedFiscalId, @"[?&]r=([^&]+)", RegexOptions.IgnoreCase);
                    Match fiscalSignMatch = Regex.Match(decodedFiscalId, @"[?&]s=([^&]+)", RegexOptions.IgnoreCase);
                    Match dateTimeMatch = Regex.Match(decodedFiscalId, @"[?&]c=([^&]+)", RegexOptions.IgnoreCase);

                    string? terminalId = terminalMatch.Success ? terminalMatch.Groups[1].Value.TrimEnd('"') : null;
                    string? receiptSeq = receiptSeqMatch.Success ? receiptSeqMatch.Groups[1].Value.TrimEnd('"') : null;
                    string? fiscalSign = fiscalSignMatch.Success ? fiscalSignMatch.Groups[1].Value.TrimEnd('"') : null;
                    string? dateTime = dateTimeMatch.Success ? dateTimeMatch.Groups[1].Value.TrimEnd('"') : null;

                    ExtraInfo? extraInfo = null;
                    // Unlike the sale path, refund cash leaves out CREDIT payments. Both sums may
                    // be replaced below by the amounts stored with the original sale.
                    long receivedCash = fiscalDocument.Receipt.Payments.PaymentList
                        .Where(p => p.TypeIndex == CASH || p.TypeIndex == ADVANCE_CASH)
                        .Sum(s => s.Value);
                    long receivedCard = fiscalDocument.Receipt.Payments.PaymentList
                        .Where(p => p.TypeIndex == NON_CASH || p.TypeIndex == NON_CASH_KORP || p.TypeIndex == NON_CASH_SOCIAL || p.TypeIndex == ADVANCE_NON_CASH)
                        .Sum(s => s.Value);
                    
                    // When the order GUID parses, the stored fiscalized order fills in only the
                    // refund fields the link did not provide, so values from the URL win. Its
                    // saved sale JSON then supplies ExtraInfo and the original cash and card
                    // amounts.
                    if (!string.IsNullOrEmpty(fiscalDocument.Receipt.Order?.Guid) && Guid.TryParse(fiscalDocument.Receipt.Order?.Guid, out orderId))
                    {
                        // refund qilinayotgan fisalizatsiya qilingan qatorni olish
                        var order = FiscalDbManager.GetFiscalizedOrder(fiscalDocument.Receipt.Order?.Guid);

                        if (order != null)
                        {
                            if (terminalId == null)
                            {
                                terminalId = order.TerminalId;
                            }

                            if (receiptSeq == null)
                            {
                                receiptSeq = order.ReceiptSeq;
                            }

                            if (dateTime == null)
                            {
                                dateTime = order.DateTime;
                            }

                            if (fiscalSign == null)
                            {
                                fiscalSign = order.FiscalSign;
                            }

                            if (!string.IsNullOrEmpty(order.Json))
                            {
                                // Any failure here, including a sale JSON that deserializes to
                                // null, is only logged. Whatever was assigned before the failure
                                // stays, so the refund can proceed with the document's own sums.
                                try
                                {
                                    var saleReceipt = JsonConvert.DeserializeObject<Receipt>(order.Json);
                                    extraInfo = saleReceipt?.ExtraInfo;
                                    receivedCash = saleReceipt.ReceivedCash;
                                    receivedCard = saleReceipt.ReceivedCard;
                                    Logger.Info($"RKeeperReceiptHandler -> RefundReceipt orderId: {orderId}, extraInfo: {JsonConvert.SerializeObject(extraInfo)}");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, "RKeeperReceiptHandler -> RefundReceipt saleReceipt deserialize error");
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Warn("RKeeperReceiptHandler -> RefundReceipt fiscalDocument.Receipt.Order?.Guid: " + fiscalDocument.Receipt.Order?.Guid);
                    }

                    // All four link fields must be known, from the URL or the stored order.
                    // Otherwise the reply is a 400 quoting the raw GlobalFiscalId.
                    if (terminalId != null && receiptSeq != null && dateTime != null && fiscalSign != null)
                    {

                        var refundReceipt = new RefundReceipt
                        {
                            Time = DateTime.Now,
                            ReceivedCash = receivedCash,
                            ReceivedCard = receivedCard,
                            Location = Utils.GetLocation(),
                            RefundInfo = new RefundInfo
                            {
                                TerminalID = terminalId,
                                DateTime = dateTime,
                                FiscalSign = fiscalSign,
                                ReceiptSeq = receiptSeq
                            },
                            ExtraInfo = extraInfo ?? new ExtraInfo(),
                            Items = fiscalDocument.Receipt.Items.Select(xmlItem =>
                            {
                                // Refund lines are built straight from the document items with no
                                // discount redistribution. Price is the item Value, and Discount
                                // is 0.
                                var item = new FiscalDriveModels.Item
                                {
                                    Name = Utils.FixBrokenEncoding(xmlItem.Name),
                                    Label = CheckMarkingCode.Base64MarkingCode(xmlItem.MarkingData?.Value).qrCode,
                                    Units = 0,
                                    Price = (long)xmlItem.Value,
                                    Amount = xmlItem.Quantity,
                                    Discount = 0,
                                };
                                // VAT is parsed from the first tax's TaxValue, so a non-numeric
                                // value throws and ends as a 500. VATPercent divides RateValue by
                                // 100 in integers: "1200" becomes 12, and "1250" also becomes 12.
                                item.VAT = long.Parse(xmlItem.Taxes?.FirstOrDefault()?.TaxValue ?? "0");
                                item.VATPercent = int.Parse(xmlItem.Taxes?.FirstOrDefault()?.RateValue ?? "0") / 100;
                                item.Barcode = xmlItem.Barcodes?.FirstOrDefault()?.Value ?? "";
                                item.SPIC = xmlItem.CustomData?.GENMXIK ?? "";
                                item.CommissionInfo = new CommissionInfo()
                                { TIN = xmlItem.CustomData?.GENComTin ?? "", PINFL = "" };
                                item.PackageCode = xmlItem.CustomData?.GENPC ?? "";
                                item.Other = 0;
                                item.OwnerType = 0;
                                return item;
                            }).ToList()
                        };

                        var jsonStr = JsonConvert.SerializeObject(refundReceipt);
                        Logger.Info("RKeeperReceiptHandler -> RefundReceiptJson: " + jsonStr);

                        // Fiscal Drive
                        var fmDriver = new FiscalDrive();
                        // A successful refund is stored with IsRefund true under the order GUID,
                        // or a new GUID when none parsed. Its marking codes are then removed from
                        // MarkingDbManager, which reverses the insert done after a sale. A removal
                        // failure is only logged.
                        var fiscalResult = fmDriver.SendRefundReceipt(refundReceipt).GetAwaiter().GetResult();

                        if (fiscalResult.Error == null)
                        {
                            var actionId = orderId != Guid.Empty ? orderId.ToString() : Guid.NewGuid().ToString();
                            FiscalDbManager.Insert(new Models.FiscalizedOrder
                            {
                                Method = "SendRefundReceipt",
                                AppletVersion = fiscalResult.Result.AppletVersion,
                                TerminalId = fiscalResult.Result.TerminalID,
                                DateTime = fiscalResult.Result.DateTime,
                                OrderId = actionId,
                                Json = jsonStr,
                                QRCodeURL = fiscalResult.Result.QRCodeURL,
                                FiscalSign = fiscalResult.Result.FiscalSign,
                                ReceiptSeq = fiscalResult.Result.ReceiptSeq,
                                IsRefund = true
                            });
                            Logger.Info("RKeeperReceiptHandler SendRefundReceipt actionId: " + actionId + ", soliq result success json: " + JsonConvert.SerializeObject(fiscalResult.Result));

                            var markingCodes = refundReceipt.Items
                                .Where(w => !string.IsNullOrEmpty(w.Label))
                                .Select(s => s.Label).ToList();

                            if (markingCodes.Any())
                            {
                                try
                                {
                                    MarkingDbManager.Remove(markingCodes);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, $"RKeeperReceiptHandler SendRefundReceipt -> MarkingDbManager.Remove error orderId: {orderId}");
                                }
                            }

                            statusCode = (int)HttpStatusCode.OK;
                            fiscalResult.Result!.fiscalSn = Utils.GetSN();
                            var receiptJObject = JObject.FromObject(refundReceipt);
                            if (refundReceipt.ExtraInfo != null)
                            {
                                // In the reply, CardType is replaced by a label: 1 corporate, 3
                                // social, otherwise a personal card when card money was received,
                                // else null. CardNumber is cleared unless the card is social. The
                                // sale path uses empty strings instead of null.
                                receiptJObject["ExtraInfo"]!["CardType"] = refundReceipt.ExtraInfo.CardType == 1 ? "Korporativ karta" :
                                    refundReceipt.ExtraInfo.CardType == 3 ? "Ijtimoiy karta" : (refundReceipt.ReceivedCard > 0) ? "Shaxsiy karta" : null;
                                if(refundReceipt.ExtraInfo.CardType != 3)
                                    receiptJObject["ExtraInfo"]!["CardNumber"] = null;
                            }

                            responseString = Utils.CreateHttpResponseString(true, statusCode, "", receiptJObject, fiscalResult.Result);
                            AppSettings.Default.LastRKeeperDeletionOrRefundReceiptJson = JsonConvert.SerializeObject(fiscalResult);
                            AppSettings.Default.Save();

                            // The QR reply and the Multibank record follow only a successful
                            // refund. Operation type 4 marks a refund, and the sale path passes 3.
                            QrPaymentService.SendQrIfNeeded(fiscalDocument, fiscalResult.Result.QRCodeURL, fiscalResult.Result.ReceiptSeq);


                            infoToMultibank = GetMultibankReceipt(4, fiscalResult.Result, refundReceipt, fiscalDocument.Header.Operator.Name);

                        }
                        else
                        {
                            Logger.Error("RKeeperReceiptHandler -> FiscalDriveAPI -> SendRefundReceipt -> Error : " + JsonConvert.SerializeObject(fiscalResult.Error));
                            statusCode = (int)HttpStatusCode.InternalServerError;
                            responseString = Utils.CreateHttpResponseString(false, statusCode, fiscalResult.Error.Message, fiscalResult.Error);
                        }
                    }
                    else
                    {
                        statusCode = (int)HttpStatusCode.BadRequest;
                        responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: Transliter.Translate("Не удалось распознать необходимые параметры из URL: " + globalFiscalId));
                    }
                }
                else
                {
                    statusCode = (int)HttpStatusCode.BadRequest;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: Transliter.Translate("Необходимое поле LinkReceipt отсутствует в документе"));
                }
            }
            else if (fiscalDocument.DocType == "Report")
            {
                // Only a Z report does any work, by closing the shift if one is open. Any other
                // report type is acknowledged with 200 and an empty body.
                if (fiscalDocument.Report?.ReportType == "Z")
                {
                    CloseShiftIfOpened(out responseString, out statusCode);
                }
                else
                {
                    statusCode = (int)HttpStatusCode.OK;
                    responseString = "";
                }
            }
            else
            {
                // DocType values other than Receipt, Deletion and Report are rejected with 400,
                // and the reply names the type received.
                statusCode = (int)HttpStatusCode.BadRequest;
                responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: Transliter.Translate("Неизвестный тип документа: " + fiscalDocument.DocType));
            }

            return infoToMultibank;
        }

        /// <summary>
        /// Rebuilds an item's pre-discount price and its discount from values that already include
        /// adjustments. Item-level negative and positive DiscInfos are reversed first, then the
        /// receipt-level ratio is reversed. A 100000 item with discountPercent -1/11 gives
        /// originalValue of about 110000 and discount of about 10000. Both are truncated when cast
        /// to long and int.
        /// </summary>
        private static FiscalDriveModels.Item GetReceiptItem(decimal markupToDish, decimal discountPerToDish, decimal discountPercent, MyItem myItem)
        {
            // Item-level DiscInfos are used here without a null check, so items reaching this
            // method must have a non-null list.
            var discountSum = myItem.DiscInfos.Where(d => d.Value < decimal.Zero).Sum(d => d.Value);
            var markupSum = Math.Abs(myItem.DiscInfos.Where(d => d.Value > decimal.Zero).Sum(d => d.Value));

            var originalValue = (myItem.Value - discountSum + markupSum) / (decimal.One + discountPercent);
            decimal discount = Math.Abs(originalValue * discountPerToDish);
            discount += Math.Abs(discountSum);
            // The per-unit receipt markup is added after the discount is computed, so it is not
            // scaled by the receipt discount. It is multiplied by the quantity in thousandths.
            originalValue += markupToDish * myItem.Quantity;

            Logger.Info($"RKeeperReceiptHandler -> item id: {myItem.Id}, originalValue: {originalValue}, discount: {discount}, markupToDish:{markupToDish}");

            // A non-empty first tax RateValue is divided by 100 in integers, "1200" giving 12.
            // Without it the TAX setting applies.
            var vatPercent = !string.IsNullOrEmpty(myItem.Taxes?.FirstOrDefault()?.RateValue)
                ? int.Parse(myItem.Taxes?.FirstOrDefault()?.RateValue ?? "0") / 100
                : AppSettings.Default.TAX;

            decimal preDiscountedValue = originalValue - discount;
            // VAT is the part already included in the price after discount. For 112000 at 12%,
            // that is 112000 - 100000 = 12000. It is rounded to two decimals and then truncated to
            // a whole number.
            long vat = (long)Math.Round(preDiscountedValue - preDiscountedValue / (1 + (decimal)vatPercent / 100m), 2, MidpointRounding.AwayFromZero);
            var markingCode = CheckMarkingCode.Base64MarkingCode(myItem.MarkingData?.Value);
            // The barcode from the marking code is preferred, then the item's first barcode, then
            // an empty string. Label holds the QR form of the marking code.
            var fiscalItem = new FiscalDriveModels.Item
            {
                ItemId = myItem.Id,
                Name = Utils.FixBrokenEncoding(myItem.Name),
                Label = markingCode.qrCode,
                Units = 0,
                Price = (long)originalValue,
                Amount = myItem.Quantity,
                Discount = (int)discount,
                VAT = vat,
                VATPercent = vatPercent,
                Barcode = markingCode.barcode ?? myItem.Barcodes?.FirstOrDefault()?.Value ?? "",
                SPIC = myItem.CustomData?.GENMXIK ?? "",
                PackageCode = myItem.CustomData?.GENPC ?? "",
                Other = 0,
                OwnerType = 0,
            };
            // A non-empty GENComTin adds commission info with that TIN and an empty PINFL.
            // SendToFiscalize checks this to avoid overwriting it with the delivery PINFL.
            if (myItem.CustomData != null)
            {
                if (!string.IsNullOrEmpty(myItem.CustomData.GENComTin))
                {
                    fiscalItem.CommissionInfo = new CommissionInfo()
                    { TIN = myItem.CustomData?.GENComTin ?? "", PINFL = "" };
                }

                if (!string.IsNullOrEmpty(myItem.CustomData.GENML))
                {
                    // Both settings are required: GENML must be a positive integer and GENROZLIV
                    // must parse to exactly 1. Only then is the line flagged IsRozliv and its
                    // volume kept in MlAmount.
                    if (int.TryParse(myItem.CustomData?.GENML, out var genMl) && genMl > 0 &&
                        int.TryParse(myItem.CustomData.GENROZLIV, out var genRozliv) && genRozliv == 1)
                    {
                        fiscalItem.IsRozliv = true;
                        fiscalItem.MlAmount = genMl;
                    }
                }
            }

            return fiscalItem;
        }

        /// <summary>
        /// Sends a sale receipt keyed by the order GUID, or a fresh GUID when none exists. It
        /// records the result, builds the reply and registers marking codes. Returns a
        /// MultibankReceipt only on success, and that may still be null if building it failed.
        /// </summary>
        private static MultibankReceipt? SendSaleReceipt(out string responseString, out int statusCode, FiscalDocument fiscalDocument, Receipt fiscalReceipt, RahmatQRPayment? rahmatQRPayment, FiscalDrive fmDriver)
        {
            var actionId = Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(fiscalDocument?.Receipt?.Order?.Guid))
            {
                actionId = fiscalDocument.Receipt.Order.Guid;
            }
            // The five-second lead set after opening a shift is kept only while it is still in the
            // future. Otherwise the time becomes now, so a receipt is never dated in the past.
            if (fiscalReceipt.Time < DateTime.Now) // сдвиг +5 секунд после открытия смены сохраняем
                fiscalReceipt.Time = DateTime.Now;
            fiscalReceipt.OrderId = actionId;
            string jsonStr = JsonConvert.SerializeObject(fiscalReceipt);
            Logger.Info("RKeeperReceiptHandler -> SendSaleReceipt -> ReceiptJson: " + jsonStr);
            MultibankReceipt? infoToMultibank = null;
            // On success the drive result is saved as the last receipt JSON, and the order record
            // is upserted. An existing record for the same actionId only has its empty fields
            // filled, while a new one is inserted.
            var results = fmDriver.SendSaleReceipt(fiscalReceipt).Result;
            if (results.Error == null)
            {
                AppSettings.Default.LastRKeeperReceiptJson = JsonConvert.SerializeObject(results);
                AppSettings.Default.Save();
                var fiscalizedOrder = new Models.FiscalizedOrder
                {
                    Method = "SendSaleReceipt",
                    AppletVersion = results.Result.AppletVersion,
                    TerminalId = results.Result.TerminalID,
                    DateTime = results.Result.DateTime,
                    OrderId = actionId,
                    Json = jsonStr,
                    QRCodeURL = results.Result.QRCodeURL,
                    FiscalSign = results.Result.FiscalSign,
                    ReceiptSeq = results.Result.ReceiptSeq,
                    IsRefund = false,
                    QRPaymentProvider = fiscalReceipt.ExtraInfo?.QRPaymentProvider,
                    Phone = fiscalReceipt.ExtraInfo?.PhoneNumber,
                    QRPaymentID = fiscalReceipt.ExtraInfo?.QRPaymentID,
                    QRReceiptUUID = rahmatQRPayment?.QRReceiptUUID,
                };
                var existing = FiscalDbManager.GetFiscalizedOrder(actionId);
                if (existing != null)
                {
                    FiscalDbManager.UpdateEmptyFields(existing, fiscalizedOrder);
                }
                else
                {
                    FiscalDbManager.Insert(fiscalizedOrder);
                }

                Logger.Info("RKeeperReceiptHandler -> FiscalDriveAPI -> SendSaleReceipt actionId: " + actionId + ", soliq result success json: " + JsonConvert.SerializeObject(results.Result));
                statusCode = (int)HttpStatusCode.OK;
                results.Result!.fiscalSn = Utils.GetSN();
                // The reply contains the sent receipt with CardType turned into a label and
                // CardNumber blanked unless the card is social.
                var receiptJObject = JObject.FromObject(fiscalReceipt);
                if (fiscalReceipt.ExtraInfo != null)
                {
                    receiptJObject["ExtraInfo"]!["CardType"] = fiscalReceipt.ExtraInfo.CardType == 1 ? "Korporativ karta" :
                    fiscalReceipt.ExtraInfo.CardType == 3 ? "Ijtimoiy karta" : fiscalReceipt.ReceivedCard > 0 ? "Shaxsiy karta" : string.Empty;
                    if (fiscalReceipt.ExtraInfo.CardType != 3)
                        receiptJObject["ExtraInfo"]!["CardNumber"] = string.Empty;
                }
                
                responseString = Utils.CreateHttpResponseString(true, statusCode, "", receiptJObject, results.Result);
                
                // After the reply is built, the QR link is sent where QrPaymentService decides it
                // is needed, and the Multibank receipt is built with operation type 3.
                QrPaymentService.SendQrIfNeeded(fiscalDocument, results.Result.QRCodeURL, results.Result.ReceiptSeq);
                infoToMultibank = GetMultibankReceipt(3, results.Result, fiscalDocument, fiscalReceipt);
            }
            else
            {
                Logger.Error("RKeeperReceiptHandler -> FiscalDrive -> SendSaleReceipt -> Error: " + JsonConvert.SerializeObject(results.Error));
                statusCode = (int)HttpStatusCode.InternalServerError;
                responseString = Utils.CreateHttpResponseString(false, statusCode, results.Error.Message, results.Error);
            }

            // Marking codes are recorded only after a successful sale, so a rejected receipt does
            // not register them. An insert failure is logged and does not change the reply.
            if (statusCode == (int)HttpStatusCode.OK)
            {
                if (fiscalReceipt?.Items != null)
                {
                    if (fiscalReceipt.Items.Any(a => !string.IsNullOrEmpty(a.Label)))
                    {
                        var markingCodes = fiscalReceipt.Items
                            .Where(w => !string.IsNullOrEmpty(w.Label))
                            .Select(s => s.Label).ToList();

                        if (markingCodes.Any())
                        {
                            try
                            {
                                MarkingDbManager.Insert(markingCodes);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "RKeeperReceiptHandler -> FiscalDriveAPI -> SendSaleReceipt -> MarkingDbManager.Insert error actionId: " + actionId);
                            }
                        }
                    }
                }
                
            }
            return infoToMultibank;
        }

        /// <summary>
        /// Sends the receipt as Type 2. On success it always inserts a new record instead of
        /// upserting. The reply contains the receipt object unchanged, and no marking codes or
        /// Multibank data are produced.
        /// </summary>
        private static void SendCreditReceipt(out string responseString, out int statusCode, FiscalDocument fiscalDocument, Receipt fiscalReceipt, FiscalDrive fmDriver)
        {
            fiscalReceipt.Type = 2;
            string jsonStr = JsonConvert.SerializeObject(fiscalReceipt);
            Logger.Info("RKeeperReceiptHandler -> SendCreditReceipt -> ReceiptJson: " + jsonStr);
            var results = fmDriver.SendCreditReceipt(fiscalReceipt).Result;
            if (results.Error == null)
            {
                AppSettings.Default.LastRKeeperReceiptJson = JsonConvert.SerializeObject(results);
                AppSettings.Default.Save();
                var actionId = string.IsNullOrEmpty(fiscalDocument?.Receipt?.Order?.Guid) ? Guid.NewGuid().ToString() : fiscalDocument.Receipt.Order.Guid;
                FiscalDbManager.Insert(new Models.FiscalizedOrder
                {
                    Method = "SendCreditReceipt",
                    AppletVersion = results.Result.AppletVersion,
                    TerminalId = results.Result.TerminalID,
                    DateTime = results.Result.DateTime,
                    OrderId = actionId,
                    Json = jsonStr,
                    QRCodeURL = results.Result.QRCodeURL,
                    FiscalSign = results.Result.FiscalSign,
                    ReceiptSeq = results.Result.ReceiptSeq,
                    IsRefund = false
                });
                Logger.Info("RKeeperReceiptHandler -> FiscalDriveAPI -> SendCreditReceipt actionId: " + actionId + ", soliq result success json: " + JsonConvert.SerializeObject(results.Result));
                statusCode = (int)HttpStatusCode.OK;
                results.Result!.fiscalSn = Utils.GetSN();
                responseString = Utils.CreateHttpResponseString(true, statusCode, "", fiscalReceipt, results.Result);
            }
            else
            {
                Logger.Error("RKeeperReceiptHandler -> FiscalDriveAPI -> SendCreditReceipt -> Error: " + JsonConvert.SerializeObject(results.Error));
                statusCode = (int)HttpStatusCode.InternalServerError;
                responseString = Utils.CreateHttpResponseString(false, statusCode, results.Error.Message, results.Error);
            }
        }

        /// <summary>
        /// Same flow as the credit receipt but with Type 1 and the advance call on the drive. The
        /// record is inserted under the order GUID, or a new GUID when the order has none.
        /// </summary>
        private static void SendAdvanceReceipt(out string responseString, out int statusCode, FiscalDocument fiscalDocument, Receipt fiscalReceipt, FiscalDrive fmDriver)
        {
            fiscalReceipt.Type = 1;
            string jsonStr = JsonConvert.SerializeObject(fiscalReceipt);
            Logger.Info("RKeeperReceiptHandler -> SendAdvanceReceipt -> ReceiptJson: " + jsonStr);
            var results = fmDriver.SendAdvanceReceipt(fiscalReceipt).Result;
            if (results.Error == null)
            {
                AppSettings.Default.LastRKeeperReceiptJson = JsonConvert.SerializeObject(results);
                AppSettings.Default.Save();
                var actionId = string.IsNullOrEmpty(fiscalDocument?.Receipt?.Order?.Guid) ? Guid.NewGuid().ToString() : fiscalDocument.Receipt.Order.Guid;
                FiscalDbManager.Insert(new Models.FiscalizedOrder
                {
                    Method = "SendAdvanceReceipt",
                    AppletVersion = results.Result.AppletVersion,
                    TerminalId = results.Result.TerminalID,
                    DateTime = results.Result.DateTime,
                    OrderId = actionId,
                    Json = jsonStr,
                    QRCodeURL = results.Result.QRCodeURL,
                    FiscalSign = results.Result.FiscalSign,
                    ReceiptSeq = results.Result.ReceiptSeq,
                    IsRefund = false
                });
                Logger.Info("RKeeperReceiptHandler -> FiscalDriveAPI -> SendAdvanceReceipt actionId: " + actionId + ", soliq result success json: " + JsonConvert.SerializeObject(results.Result));
                statusCode = (int)HttpStatusCode.OK;
                results.Result!.fiscalSn = Utils.GetSN();
                responseString = Utils.CreateHttpResponseString(true, statusCode, "", fiscalReceipt, results.Result);
            }
            else
            {
                Logger.Error("RKeeperReceiptHandler -> FiscalDriveAPI -> SendAdvanceReceipt -> Error: " + JsonConvert.SerializeObject(results.Error));
                statusCode = (int)HttpStatusCode.InternalServerError;
                responseString = Utils.CreateHttpResponseString(false, statusCode, results.Error.Message, results.Error);
            }
        }

        /// <summary>
        /// Builds the Multibank copy of a sale. Contragent names, TIN and version come from the
        /// MultibankContragentsInfo JSON setting when present, or empty strings otherwise. Any
        /// exception, including bad settings JSON, is logged and gives null, which never affects
        /// the fiscal result already sent.
        /// </summary>
        private static MultibankReceipt? GetMultibankReceipt(int operationType, FiscalReceiptDataResultModel fiscalResult,
            FiscalDocument fiscalDocument, FiscalDriveModels.Receipt fiscalReceipt)
        {
            MultibankReceipt? multibankReceipt = null;
            try
            {
                ContragentsResponseModel? contragentsResponseModel = null;
                if (AppSettings.Default.MultibankContragentsInfo != null && AppSettings.Default.MultibankContragentsInfo.Length > 0)
                {
                    contragentsResponseModel = JsonConvert.DeserializeObject<ContragentsResponseModel>(AppSettings.Default.MultibankContragentsInfo);
                }

                // Both the compact 14-digit form and the dashed form are rewritten as "yyyy-MM-dd
                // HH:mm:ss". Any other text from the drive is passed through unchanged.
                var formats = new[] { "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss" };
                bool success = DateTime.TryParseExact(
                    fiscalResult.DateTime,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime dateTime
                );

                string dateTimeStr = fiscalResult.DateTime;
                if (success)
                {
                    dateTimeStr = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // ReceiptSum totals the payments' OriginalValue and ReceiptPayed totals their
                // Value. ReceiptId and ShiftId are fresh GUIDs on every call, so they do not link
                // to an existing shift.
                multibankReceipt = new MultibankReceipt()
                {
                    ModuleOperationType = operationType,
                    ContragentName = contragentsResponseModel != null ? contragentsResponseModel.mailbox_contragent_name : "",
                    TradepointName = contragentsResponseModel != null ? contragentsResponseModel.tradepoint_name : "",
                    TradepointAddress = contragentsResponseModel != null ? contragentsResponseModel.tradepoint_address : "",
                    ReceiptGnkTime = dateTimeStr,
                    ReceiptGnkDatetime = dateTimeStr,
                    ReceiptTin = contragentsResponseModel != null ? contragentsResponseModel.tin_or_pinfl : "",
                    ReceiptCashierName = fiscalDocument.Header.Operator.Name,
                    ReceiptSum = Convert.ToDecimal(fiscalDocument.Receipt.Payments?.PaymentList?.Sum(s => s.OriginalValue)),
                    ReceiptDiscount = decimal.Zero,
                    ReceiptPayed = Convert.ToDecimal(fiscalDocument.Receipt.Payments?.PaymentList?.Sum(s => s.Value)),
                    ReceiptGnkReceivedCash = fiscalReceipt.ReceivedCash,
                    ReceiptGnkReceivedCard = fiscalReceipt.ReceivedCard,
                    ReceiptOdd = decimal.Zero,
                    ReceiptVat = 0,
                    Version = contragentsResponseModel != null ? contragentsResponseModel.app_version : "1.0.33",
                    ModuleGnkId = fiscalResult.TerminalID,
                    ModuleGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkFiscalSign = fiscalResult.FiscalSign,
                    ReceiptGnkReceiptSeq = fiscalResult.ReceiptSeq,
                    ReceiptGnkQrCodeUrl = fiscalResult.QRCodeURL,
                    ReceiptId = Guid.NewGuid().ToString(),
                    ShiftId = Guid.NewGuid().ToString(),
                    ReceiptSaleId = "",
                    Comment = "",
                    ContractorName = "",
                    ClientId = null,
                    AppJson = JsonConvert.SerializeObject(new AppInfo()
                    {
                        Version = MainWindow.GetAppVersion(),
                        Name = MainWindow.GetAppName(),
                        Url = MainWindow.GetAppUrl()
                    }),
                    Items = fiscalReceipt.Items.Select(item =>
                    {
                        // Quantity converts thousandths into units with invariant formatting, so
                        // an Amount of 1500 becomes "1.5". Amount keeps the raw 1500.
                        return new ReceiptItem
                        {
                            Name = Utils.FixBrokenEncoding(item.Name),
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
                            CommitentTin = null,
                            ClassifierClassCode = item.SPIC ?? "",
                            Label = item.Label,
                            VatPercent = item.VATPercent,
                            IsFavourite = false,
                            PriceSetCashbox = false,
                            OwnerType = 0,
                            ProductLabel = item.Label,
                            ProductPackage = item.PackageCode,
                            ProductPackageName = "",
                            ProductId = item.ItemId,
                            ProductExternalId = null
                        };
                    }).ToList()
                };
                // ItemsJson must be set before ParseNestedJsonFields runs, because it is a
                // serialized copy of the finished Items list.
                multibankReceipt.ItemsJson = JsonConvert.SerializeObject(multibankReceipt.Items);
                multibankReceipt.ParseNestedJsonFields();
            }
            catch (Exception ex)
            {
                Logger.Error("RKeeperReceiptHandler -> MultibankReceipt -> Error: " + JsonConvert.SerializeObject(ex));
                multibankReceipt = null;
            }

            return multibankReceipt;
        }
        
        /// <summary>
        /// Refund variant of the Multibank copy. ReceiptTin comes from the refund's ExtraInfo, both
        /// sums equal cash plus card, and ReceiptSaleId links to the original receipt sequence.
        /// Items carry their commission TIN and owner type but no product ID.
        /// </summary>
        private static MultibankReceipt? GetMultibankReceipt(int operationType, FiscalReceiptDataResultModel fiscalResult, RefundReceipt refundReceipt, string cashierName)
        {
            MultibankReceipt? multibankReceipt = null;
            try
            {
                ContragentsResponseModel? contragentsResponseModel = null;
                if (AppSettings.Default.MultibankContragentsInfo != null && AppSettings.Default.MultibankContragentsInfo.Length > 0)
                {
                    contragentsResponseModel = JsonConvert.DeserializeObject<ContragentsResponseModel>(AppSettings.Default.MultibankContragentsInfo);
                }

                var formats = new[] { "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss" };
                bool success = DateTime.TryParseExact(
                    fiscalResult.DateTime,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime dateTime
                );

                string dateTimeStr = fiscalResult.DateTime;
                if (success)
                {
                    dateTimeStr = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                }

                multibankReceipt = new MultibankReceipt()
                {
                    ModuleOperationType = operationType,
                    ContragentName = contragentsResponseModel != null ? contragentsResponseModel.mailbox_contragent_name : "",
                    TradepointName = contragentsResponseModel != null ? contragentsResponseModel.tradepoint_name : "",
                    TradepointAddress = contragentsResponseModel != null ? contragentsResponseModel.tradepoint_address : "",
                    ReceiptGnkTime = dateTimeStr,
                    ReceiptGnkDatetime = dateTimeStr,
                    ReceiptTin = refundReceipt.ExtraInfo != null ? refundReceipt.ExtraInfo.TIN : "",
                    ReceiptCashierName = cashierName,
                    ReceiptSum = refundReceipt.ReceivedCash + refundReceipt.ReceivedCard,
                    ReceiptDiscount = decimal.Zero,
                    ReceiptPayed = refundReceipt.ReceivedCash + refundReceipt.ReceivedCard,
                    ReceiptGnkReceivedCash = refundReceipt.ReceivedCash,
                    ReceiptGnkReceivedCard = refundReceipt.ReceivedCard,
                    ReceiptOdd = decimal.Zero,
                    ReceiptVat = 0,
                    Version = contragentsResponseModel != null ? contragentsResponseModel.app_version : "1.0.33",
                    ModuleGnkId = fiscalResult.TerminalID,
                    ModuleGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkTerminalId = fiscalResult.TerminalID,
                    ReceiptGnkFiscalSign = fiscalResult.FiscalSign,
                    ReceiptGnkReceiptSeq = fiscalResult.ReceiptSeq,
                    ReceiptGnkQrCodeUrl = fiscalResult.QRCodeURL,
                    ReceiptId = Guid.NewGuid().ToString(),
                    ShiftId = Guid.NewGuid().ToString(),
                    ReceiptSaleId = refundReceipt.RefundInfo.ReceiptSeq,
                    Comment = "",
                    ContractorName = "",
                    ClientId = null,
                    AppJson = JsonConvert.SerializeObject(new AppInfo()
                    {
                        Version = MainWindow.GetAppVersion(),
                        Name = MainWindow.GetAppName(),
                        Url = MainWindow.GetAppUrl()
                    }),
                    Items = refundReceipt.Items.Select(item =>
                    {
                        // Names are used as stored on the refund line, already passed through the
                        // encoding helper when the refund was built, so they are not converted a
                        // second time.
                        return new ReceiptItem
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
                            ProductLabel = item.Label,
                            ProductPackage = item.PackageCode,
                            ProductPackageName = "",
                            ProductId = null,
                            ProductExternalId = null
                        };
                    }).ToList()
                };
                multibankReceipt.ItemsJson = JsonConvert.SerializeObject(multibankReceipt.Items);
                multibankReceipt.ParseNestedJsonFields();
            }
            catch (Exception ex)
            {
                Logger.Error("RKeeperReceiptHandler -> MultibankReceipt -> Error: " + JsonConvert.SerializeObject(ex));
                multibankReceipt = null;
            }

            return multibankReceipt;
        }
        

        /// <summary>
        /// Opens a shift only when GetIsSessionOpen reports none. On success the new GUID becomes
        /// CurentShiftId, reports are synced and a low-count warning is checked. Returns true only
        /// in that case. A failed open or an exception is logged, and the receipt still goes on to
        /// the drive.
        /// </summary>
        private static bool OpenShiftIfClosed(FiscalDrive fmDriver)
        {
            try
            {
                if (!GetIsSessionOpen(fmDriver))
                {
                    var id = Guid.NewGuid();
                    var openFiscalResults = fmDriver.OpenZReport(id).Result;
                    if (openFiscalResults.Error != null)
                    {
                        Logger.Error("RKeeperReceiptHandler -> FiscalDrive -> OpenZReport -> Error: " + JsonConvert.SerializeObject(openFiscalResults.Error));
                    }
                    else
                    {
                        AppSettings.Default.CurentShiftId = id;
                        AppSettings.Default.Save();
                        fmDriver.SyncZReports();
                        ZReportShiftWarning.NotifyIfLow(fmDriver.GetInfo(false).Result?.Result);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("RKeeperReceiptHandler -> OpenShiftIfClosed -> Error: " + JsonConvert.SerializeObject(ex));
            }

            return false;
        }

        /// <summary>
        /// Closes the open shift and builds the reply. An error with code 36907 is answered as a
        /// success, using a result built from the serial number, the cached applet version and a
        /// fresh Z-report query. Any other error gives 500. A successful close syncs reports, and
        /// when no shift is open the reply is a success saying so.
        /// </summary>
        private static void CloseShiftIfOpened(out string responseString, out int statusCode)
        {
            var fmDriver = new FiscalDrive();

            if (GetIsSessionOpen(fmDriver))
            {
                var closeFiscalResults = fmDriver.CloseZReport().GetAwaiter().GetResult();
                if (closeFiscalResults.Error != null)
                {
                    Logger.Error("RKeeperReceiptHandler -> FiscalDrive -> CloseZReport -> Error: " +
                                 JsonConvert.SerializeObject(closeFiscalResults.Error));
                    statusCode = (int)HttpStatusCode.InternalServerError;

                    if (closeFiscalResults.Error.Code == 36907)
                    {
                        var fiscalResults = fmDriver.GetZReportInfo(0).GetAwaiter().GetResult();
                        statusCode = (int)HttpStatusCode.OK;
                        closeFiscalResults = new ResultModel<CloseZReportResultModel>
                        {
                            Result = new CloseZReportResultModel()
                            {
                                fiscalSn = Utils.GetSN(),
                                AppletVersion = MyHttpService.Info.AppletVersion,
                            },
                            FMVersion0400 = fiscalResults.FMVersion0400
                        };
                        responseString = Utils.CreateHttpResponseString(true, statusCode, "", closeFiscalResults, closeFiscalResults.Result);
                        return;
                    }
                    else
                    {
                        responseString = Utils.CreateHttpResponseString(false, statusCode, closeFiscalResults.Error.Message, closeFiscalResults.Error);
                        return;
                    }
                }
                else
                {
                    closeFiscalResults.Result.fiscalSn = Utils.GetSN();
                    statusCode = (int)HttpStatusCode.OK;
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", closeFiscalResults, closeFiscalResults.Result);
                    fmDriver.SyncZReports();
                    return;
                }
            }
            statusCode = (int)HttpStatusCode.OK;
            responseString = Utils.CreateHttpResponseString(true, statusCode, "", "Z-отчет не открыт");
        }

        /// <summary>
        /// A shift counts as open when the current Z-report info has a non-blank OpenTime. A null
        /// result or a drive error counts as closed, so OpenShiftIfClosed will then try to open
        /// one.
        /// </summary>
        private static bool GetIsSessionOpen(FiscalDrive fmDriver)
        {
            Console.WriteLine("GetOrUpdateCachedSession");

            var fiscalResults = fmDriver.GetZReportInfo(0).Result;
            if (fiscalResults != null)
            {
                if (fiscalResults.Error != null)
                {
                    Logger.Error("RKeeperReceiptHandler -> GetIsSessionOpen -> FiscalDrive -> GetZReportInfo -> Error: " +
                                 JsonConvert.SerializeObject(fiscalResults.Error));
                    return false;
                }
                else
                {
                    return !string.IsNullOrWhiteSpace(fiscalResults.Result.OpenTime);
                }
            }

            return false;
        }
    }
}
