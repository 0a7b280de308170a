/*
 * Checks a posted product list against local MXIK data (ProductsDbManager) and draft permissions
 * from RozlivMXIKHelper. Labelled products are also checked against the marking store or
 * CheckMarkingCode.ValidationMarkingCode. Each product comes back with its own flags and error
 * text. One combined error string decides overall success and is logged and transliterated for the
 * response. If the marking-code check reports a failure, it is not called again for the rest of
 * the request, and setMark reports that failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MXIKService.Helpers;
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using NorbeRex.MXIK;
using NorbeRex.Models;
using NorbeRex.Properties;
using Newtonsoft.Json;

namespace NorbeRex.Handlers
{
    internal static class MarkingMXIKPostHandler
    {
        public static (string, string) Execute(HttpListenerRequest request, bool dblMark = false)
        {
            string responseString;

            try
            {
                string requestContent;

                using (Stream receiveStream = request.InputStream)
                using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                {
                    requestContent = readStream.ReadToEnd();
                }
                
                // A literal null body gives a null list, Select then throws, and the catch answers
                // with success false.
                var requestList = JsonConvert.DeserializeObject<List<RequestProduct>>(requestContent);

                var products = requestList.Select(s => new ResultModel
                {
                    ProductId = s.ProductId,
                    Mxik = s.Mxik,
                    PC = s.PC,
                    ProductName = s.ProductName,
                    Label = s.Label,
                }).ToList();

                // Draft items are fetched once per request and then searched by MXIK code for each
                // product.
                var draftModel = RozlivMXIKHelper.GetItems(false);
                var error = new StringBuilder();
                // Shared across the loop: once a call sets it true, later labelled products skip
                // ValidationMarkingCode.
                bool checkMarkingCodeError = false;

                foreach (var item in products)
                {
                    var errorMessage = new StringBuilder();
                    
                    (bool mxikExists, int isMarking, int mxikIsActive, string msg) = ProductsDbManager.HasMXIK(item.Mxik, item.PC);

                    // For an unknown MXIK, the message goes to both the item's Error and the
                    // combined text, and no permission or marking checks run for that item.
                    if (!mxikExists)
                    {
                        errorMessage.AppendLine(msg);
                        
                        // The separating newline is added only when earlier text exists, so the
                        // combined text does not start with a blank line.
                        if (error.Length > 0)
                            error.AppendLine();
                        error.Append("Товар " + item.ProductName + ". " + msg);
                    }
                    else
                    {
                        // HasMXIK reports marking as an int, and only the value 1 counts as
                        // marked.
                        item.IsMarking = isMarking == 1;
                        
                        // Only the first draft entry with a matching code is used; with none,
                        // Permitted keeps its default true and PCml stays null.
                        var draftResult = draftModel.FirstOrDefault(f => f.MXIKCode == item.Mxik);
                        if (draftResult != null)
                        {
                            item.Permitted = draftResult.Permitted;
                            // PCml takes the draft package code only when the draft permits the
                            // item.
                            if (draftResult.Permitted)
                            {
                                item.PCml = draftResult.PackageCode;
                            }
                        }
                        // With dblMark, a label already stored for this MXIK goes into the
                        // combined error only, not into the item's Error, and the marking-code
                        // check is skipped for it.
                        if (dblMark && !string.IsNullOrEmpty(item.Label) && MarkingDbManager.HasInDb(item.Label, item.Mxik))
                        {
                            item.LabelIsUsed = true;
                            error.AppendLine("Товар " + item.ProductName + ". Маркировка уже использована");
                            error.AppendLine(item.Label);
                        }
                        else if (!string.IsNullOrEmpty(item.Label) && !checkMarkingCodeError)
                        {
                            // One label per call, amount 1, using the product's MXIK and package
                            // code together with the INN setting.
                            var markingCodeProducts = new[]
                            {
                                new ValidationMarkingCodeProductModel
                                {
                                    productCode = item.Mxik,
                                    packageCode = item.PC,
                                    amount = 1,
                                    kmIds = new[] {item.Label}
                                }
                            };
                            string msgInTranslit = null;
                            (item.IsOwnedBy, checkMarkingCodeError, msgInTranslit) = CheckMarkingCode.ValidationMarkingCode(AppSettings.Default.INN, markingCodeProducts);

                            // A rejection is recorded only when the check itself did not fail, the
                            // item is not owned and a message came back; if the check failed, the
                            // item gets no error text and setMark reports the failure instead.
                            if (!checkMarkingCodeError && !item.IsOwnedBy && !string.IsNullOrEmpty(msgInTranslit))
                            {
                                error.AppendLine("Товар " + item.ProductName + ". " + msgInTranslit);
                                errorMessage.AppendLine(msgInTranslit);
                            }
                        }
                    }

                    // Error holds only this item's messages, each ending with a newline.
                    item.Error = errorMessage.ToString();
                }
                
                if (error.Length > 0)
                    Logger.Error($"MXIK error: {error}");

                // success is false whenever any line was added, including used-label lines;
                // Transliter.Translate is applied to the combined text only, not to each item's
                // Error.
                responseString = JsonConvert.SerializeObject(new
                {
                    success = error.Length <= 0,
                    resultModel = products,
                    setMark = checkMarkingCodeError,
                    errorMessage = Transliter.Translate(error.ToString()),
                });
            }
            catch (Exception ex)
            {
                // The failure body has no setMark key.
                responseString = JsonConvert.SerializeObject(new
                {
                    success = false,
                    resultModel = (List<ResultModel>)null,
                    errorMessage = ex.Message
                });
            }

            return (responseString, "application/json");
        }
        
        private class RequestProduct
        {
            public string ProductId {get; set;}
            public string Mxik {get; set;}
            public string PC {get; set;}
            public string ProductName {get; set;}
            public string Label {get; set;}
        }
        
        private class ResultModel : RequestProduct
        {
            /// <summary>
            /// Defaults to true, so a product with no matching draft entry counts as permitted.
            /// </summary>
            public bool Permitted { get; set; } = true;
            public bool IsMarking {get; set;}
            public string PCml {get; set;}
            public bool LabelIsUsed {get; set;}
            public bool IsOwnedBy {get; set;}
            public string Error {get; set;}
        }
    }
}
