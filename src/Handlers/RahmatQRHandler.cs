/*
 * Records a QR payment for an order from the JSON fields OrderId, QRReceiptUUID, QRPaymentID,
 * QRPaymentProvider and Phone. It collects one message per missing or invalid field, and only when
 * there are none saves a RahmatQRPayment through FiscalDbManager.InsertRahmatQR. The response is
 * 200 with the serial from Utils.GetSN, 400 with the joined messages, or 500 when parsing or the
 * insert throws. Apart from logging, the saved row is the only effect.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using rkeeper.Helpers;
using MXIKService.Helpers;
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using NorbeRex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorbeRex.Handlers
{
    
    public static class RahmatQRHandler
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
            
                Logger.Info("RahmatQRHandler -> Request Contents: " + requestContent);

                JObject jsonObject = JObject.Parse(requestContent);
            
                string orderId = "";
                string qrReceiptUUID = "";
                string qrPaymentId = "";
                // Stays -1 only when the key is absent, which always adds an error, so -1 is never
                // saved.
                int qrPaymentProvider = -1;
                string phone = "";
                string errorMessage = "";

                if (jsonObject.ContainsKey("OrderId"))
                {
                    orderId = jsonObject["OrderId"].ToString();
                }

                // OrderId alone is also refused when present but empty.
                if (string.IsNullOrEmpty(orderId))
                {
                    errorMessage += Transliter.Translate("Отсутствует OrderId; ");
                }
                
                // The other string fields only need their key to be present; an empty
                // QRReceiptUUID, QRPaymentID or Phone passes.
                if (jsonObject.ContainsKey("QRReceiptUUID"))
                {
                    qrReceiptUUID = jsonObject["QRReceiptUUID"].ToString();
                }
                else
                {
                    errorMessage += Transliter.Translate("Отсутствует QRReceiptUUID; ");
                }
                
                if (jsonObject.ContainsKey("QRPaymentID"))
                {
                    qrPaymentId = jsonObject["QRPaymentID"].ToString();
                }
                else
                {
                    errorMessage += Transliter.Translate("Отсутствует QRPaymentID; ");
                }
                
                if (jsonObject.ContainsKey("QRPaymentProvider"))
                {
                    // A JSON 12 or "12" parses; 12.5 or text fails, which sets the provider to 0
                    // and adds an error.
                    if (!int.TryParse(jsonObject["QRPaymentProvider"].ToString(), out qrPaymentProvider))
                    {
                        errorMessage += Transliter.Translate("QRPaymentProvider не является целым числом;  ");
                    }
                }
                else
                {
                    errorMessage += Transliter.Translate("Отсутствует QRPaymentProvider; ");
                }
                
                if (jsonObject.ContainsKey("Phone"))
                {
                    phone = jsonObject["Phone"].ToString();
                }
                else 
                {
                    errorMessage += Transliter.Translate("Отсутствует Phone; ");
                }     
                
                // All five fields must pass; a partial request saves nothing.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    // No check for an existing payment for this order is made here, so a repeated
                    // request reaches the insert again.
                    FiscalDbManager.InsertRahmatQR(new RahmatQRPayment()
                    {
                        OrderId = orderId,
                        QRReceiptUUID = qrReceiptUUID,
                        QRPaymentID = qrPaymentId,
                        QRPaymentProvider = qrPaymentProvider,
                        Phone = phone
                    });

                    Logger.Info("RahmatQRHandler -> Saved Rahmat QR payment for OrderId: " + orderId);
                    
                    statusCode = 200;
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", new {fiscalSn = Utils.GetSN()});
                }
                else
                {
                    Logger.Error("RahmatQRHandler -> Error in request contents: " + errorMessage);
                    statusCode = 400;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: errorMessage);
                }
            }
            catch(Exception ex)
            {
                // The exception goes to both console and log before the 500 response is built.
                Console.WriteLine("RahmatQRHandler Exception: " + JsonConvert.SerializeObject(ex));
                Logger.Error("RahmatQRHandler Exception: " + JsonConvert.SerializeObject(ex));
                statusCode = 500;
                responseString = Utils.CreateHttpResponseString(false, statusCode, ex.Message, ex);
            }
            
            return (responseString, "application/json", statusCode);
        }
    }
}
