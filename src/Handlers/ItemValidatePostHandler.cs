/*
 * Reads a JSON body with Items and ReceivedCash, runs ReceiptItemValidator.ValidateItems on them
 * with false as the third argument, and answers with success, tasnif_is_not_available and
 * errorMessage. No status code is returned; an empty body or an exception is still reported in the
 * body, with success false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Helpers;
using Newtonsoft.Json;

namespace NorbeRex.Handlers
{
    /// <summary>
    /// Validates the provided receipt items
    /// </summary>
    internal static class ItemValidatePostHandler
    {
        public static (string, string) Execute(HttpListenerRequest request)
        {
            string responseString;
            
            try
            {
                string requestContent;
                
                using (System.IO.Stream receiveStream = request.InputStream)
                using (System.IO.StreamReader readStream = new System.IO.StreamReader(receiveStream, System.Text.Encoding.UTF8))
                {
                    requestContent = readStream.ReadToEnd();
                }

                // An empty body, or a literal null, deserializes to null and takes the request is
                // empty branch.
                var model = JsonConvert.DeserializeObject<ItemValidateModel>(requestContent);

                if (model != null)
                {
                    // Items is passed through as deserialized, so a body without Items hands null
                    // to ValidateItems.
                    var validationResult = ReceiptItemValidator.ValidateItems(model.Items, model.ReceivedCash, false);
                    responseString = JsonConvert.SerializeObject(new
                    {
                        success = validationResult.IsValid, 
                        tasnif_is_not_available = validationResult.TasnifNotAvailable,  
                        errorMessage = validationResult.ErrorMessage
                    });
                }
                else
                {
                    // This branch and the catch leave out tasnif_is_not_available, so a client
                    // must treat that key as optional.
                    responseString = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        errorMessage = "request is empty"
                    });
                }
            }
            catch(Exception ex)
            {
                responseString = JsonConvert.SerializeObject(new
                {
                    success = false,
                    errorMessage = ex.Message
                });
            }
            
            return (responseString, "application/json");
        }
        
        /// <summary>
        /// Request body shape; ReceivedCash is a whole-number long.
        /// </summary>
        private class ItemValidateModel
        {
            public List<Item> Items { get; set; }
            public long ReceivedCash { get; set; }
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
            public bool Permitted { get; set; } = true;
            public bool IsMarking {get; set;}
            public string PCml {get; set;}
            public bool LabelIsUsed {get; set;}
            public bool IsOwnedBy {get; set;}
            public string Error {get; set;}
        }
    }
}
