/*
 * Looks up a fiscalized order in FiscalDbManager by OrderId and an optional IsRefund flag. It
 * returns the order's QR code URL, drive time, fiscal sign and receipt sequence. OrderId is
 * required; IsRefund is false when absent or not a valid boolean. A missing order is still
 * answered with 200, with every field null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using rkeeper.Helpers;
using MXIKService.Helpers;
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorbeRex.Handlers
{
    
    public static class OrderFiscalInfoHandler
    {
        public static (string, string, int) Execute(HttpListenerRequest request)
        {
            string responseString = "";
            int statusCode = 200;
        
            try
            {
                string requestContent;
            
                using (Stream receiveStream = request.InputStream)
                using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                {
                    requestContent = readStream.ReadToEnd();
                }
            
                Logger.Info("OrderFiscalInfoHandler -> Request Contents: " + requestContent);

                // Malformed JSON or a body that is not an object throws here and is answered with
                // 500.
                JObject jsonObject = JObject.Parse(requestContent);
            
                string orderId = null;
                bool isRefund = false;
                string errorMessage = "";

                if (jsonObject.ContainsKey("OrderId"))
                {
                    orderId = jsonObject["OrderId"].ToString();
                }

                // Covers both a missing key and an empty string value.
                if (string.IsNullOrEmpty(orderId))
                {
                    errorMessage += Transliter.Translate("Отсутствует OrderId");
                }
                
                if (jsonObject.ContainsKey("IsRefund"))
                {
                    // The token's ToString gives "True" or "False" for a JSON boolean, which
                    // TryParse accepts in any case; a failed parse leaves isRefund false.
                    bool.TryParse(jsonObject["IsRefund"].ToString(), out isRefund);
                }

                if (string.IsNullOrEmpty(errorMessage))
                {
                    // The null-conditional reads below turn a failed lookup into a body with all
                    // fields null.
                    var order = FiscalDbManager.GetFiscalizedOrder(orderId, isRefund);
                
                    statusCode = 200;
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", new
                    {
                        text = order?.QRCodeURL,
                        scanTime = order?.DateTime,
                        fiscalSign = order?.FiscalSign,
                        receiptSeq = order?.ReceiptSeq
                    });
                }
                else
                {
                    Logger.Error("OrderFiscalInfoHandler -> Error in request contents: " + errorMessage);
                    statusCode = 400;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: errorMessage);
                }
            }
            catch(Exception ex)
            {
                Logger.Error("OrderFiscalInfoHandler Exception: " + JsonConvert.SerializeObject(ex));
                statusCode = 500;
                responseString = Utils.CreateHttpResponseString(false, statusCode, ex.Message, ex);
            }
            
            return (responseString, "application/json", statusCode);
        }
    }
}
