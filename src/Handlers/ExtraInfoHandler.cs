/*
 * Takes a JSON body with card details for an order and checks it for OrderId, CardType, PPTID and,
 * only when CardType is 3, CardNumber. If all checks pass, it stores the details in the shared
 * MyHttpService.MemoryCache for ten minutes, under a key built from CACHE_KEY and the order id.
 * Errors are collected into one string instead of stopping at the first, so a 400 response lists
 * every problem found. The returned tuple is response body, content type and HTTP status, with
 * 200, 400 or 500.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using rkeeper.Helpers;
using MXIKService.Helpers;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Helpers;
using NorbeRex.MXIKService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorbeRex.Handlers
{
    
    public static class ExtraInfoHandler
    {
        /// <summary>
        /// Prefix for cache keys; a reader must rebuild the key as this prefix followed by the raw
        /// OrderId text, e.g. order "A17" gives "ExtraInfoHandlerA17".
        /// </summary>
        public const string CACHE_KEY = "ExtraInfoHandler";
        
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
            
                Logger.Info("ExtraInfoHandler -> Request Contents: " + requestContent);
            
                var model = JsonConvert.DeserializeObject<ExtraInfo>(requestContent);
                JObject jsonObject = JObject.Parse(requestContent);
            
                string orderId = "";
                string pptId = "";
                string cardNumber = "";
                string errorMessage = "";
                // Starts at 2 so that an absent CardType never looks like type 3 in the CardNumber
                // check; a failed TryParse sets it to 0, which is not 3 either.
                uint cardType = 2;
            
                if (jsonObject.ContainsKey("OrderId"))
                {
                    orderId = jsonObject["OrderId"].ToString();
                }
                else
                {
                    errorMessage += Transliter.Translate("Отсутствует OrderId; ");
                }
                
                if (jsonObject.ContainsKey("CardType"))
                {
                    if (!uint.TryParse(jsonObject["CardType"].ToString(), out cardType))
                    {
                        errorMessage += Transliter.Translate("CardType не является целым числом;  ");
                    }
                }
                else
                {
                    errorMessage += Transliter.Translate("Отсутствует CardType; ");
                }
                
                // CardNumber is required only for card type 3; for any other type a missing number
                // is stored as an empty string.
                if (jsonObject.ContainsKey("CardNumber"))
                {
                    cardNumber = jsonObject["CardNumber"].ToString();
                }
                else if (cardType == 3)
                {
                    errorMessage += Transliter.Translate("Отсутствует CardNumber; ");
                }
                
                if (jsonObject.ContainsKey("PPTID"))
                {
                    pptId = jsonObject["PPTID"].ToString();
                }
                else 
                {
                    errorMessage += Transliter.Translate("Отсутствует PPTID; ");
                }     
                
                // Any accumulated message blocks the cache write, so a partly valid request stores
                // nothing.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    var key = CACHE_KEY + orderId;
                    
                    // Setting the same key again replaces the earlier entry for that order, with a
                    // fresh ten-minute expiry.
                    MyHttpService.MemoryCache.Set(key, new ExtraInfo()
                    {
                        CardType = cardType,
                        CardNumber = cardNumber,
                        PPTID = pptId
                    },
                        TimeSpan.FromMinutes(10));
                
                    statusCode = 200;
                    // The success body holds only the serial from Utils.GetSN, not the stored card
                    // values.
                    responseString = Utils.CreateHttpResponseString(true, statusCode, "", new {fiscalSn = Utils.GetSN()});
                }
                else
                {
                    Logger.Error("ExtraInfoHandler -> Error in request contents: " + errorMessage);
                    statusCode = 400;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: errorMessage);
                }
            }
            catch(Exception ex)
            {
                // Malformed JSON from JObject.Parse or DeserializeObject ends here with 500, not
                // 400.
                Logger.Error("ExtraInfoHandler Exception: " + JsonConvert.SerializeObject(ex));
                statusCode = 500;
                responseString = Utils.CreateHttpResponseString(false, statusCode, ex.Message, ex);
            }
            
            return (responseString, "application/json", statusCode);
        }
    }
}
