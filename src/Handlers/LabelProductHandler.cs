/*
 * Returns the product catalogue of the configured POS system as a JSON list, for requests whose
 * tsd_code header matches the TSDCode setting. Only the r_keeper and iiko settings are served; any
 * other POSSystem gets 400 and a missing or wrong header gets 401, both before any data is loaded.
 * Products come from IIKODataStorage for iiko or RkeeperDataManager for r_keeper. They are
 * projected to id, name, groups, parent groups, unit weight, barcodes, SPIC and package code.
 */
using NorbeRex.Helpers;
using NorbeRex.iiko.db;
using rkeeper.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NorbeRex.Models;
using NorbeRex.Properties;
using NorbeRex.rkeeper;
using Newtonsoft.Json;

namespace NorbeRex.Handlers
{
    public static class LabelProductHandler
    {
        public static (string, string, int) Execute(HttpListenerRequest request)
        {
            string responseString = "";
            int statusCode = 200;

            try
            {
                Logger.Info("LabelProductHandler -> Request");

                // Checked before the header, so an unsupported system is refused whatever tsd_code
                // is sent.
                if (AppSettings.Default.POSSystem != "r_keeper" && AppSettings.Default.POSSystem != "iiko")
                {
                    statusCode = 400;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: $"Â \"{AppSettings.Default.POSSystem}\" íå ïîääåðæèâàåò ýòîò ôóíêöèîíàë");

                    return (responseString, "application/json", statusCode);
                }
                
                var tsdCode = request.Headers["tsd_code"];
                // An empty header is refused even when TSDCode is itself empty, because
                // IsNullOrEmpty is tested first.
                if (string.IsNullOrEmpty(tsdCode) || tsdCode != AppSettings.Default.TSDCode)
                {
                    statusCode = 401;
                    responseString = Utils.CreateHttpResponseString(false, statusCode, errorText: "Äëÿ ýòîãî êîíòðàãåíòà íå âêëþ÷åí ýòîò ôóíêöèîíàë");

                    return (responseString, "application/json", statusCode);
                }
                
                List<ProductViewModel> products;
                
                if (AppSettings.Default.POSSystem == "iiko")
                {
                    // The using declaration disposes the storage at the end of this if block,
                    // after the list has been read.
                    using var iikoDataStorage = new IIKODataStorage();
                    products = iikoDataStorage.GetProductViewModelList();
                }
                else if (AppSettings.Default.POSSystem == "r_keeper")
                {
                    products = RkeeperDataManager.GetProductViewModelList();
                }
                else
                {
                    products = new List<ProductViewModel>();
                }

                // A null list from a data source gives null here, and that null is passed on as
                // the response data; Select is deferred, so the projection runs only when the
                // sequence is enumerated.
                var resultModel = products?.Select(s => new
                {
                    ProductId = s.Id,
                    Name = s.ProductName,
                    Groups = s.Group,
                    ParentGroups = s.ParentGroup,
                    WeightProduct = s.UnitWeight,
                    Barcodes = s.Barcodes,
                    Spic = s.SPIC,
                    PackageCode = s.PackageCode
                });
                
                // Reached only after both checks passed, so the response is 200 even for an empty
                // catalogue.
                statusCode = 200;
                responseString = Utils.CreateHttpResponseString(true, statusCode, "", resultModel);
            }
            catch(Exception ex)
            {
                Logger.Error("LabelProductHandler Exception: " + JsonConvert.SerializeObject(ex));
                statusCode = 500;
                responseString = Utils.CreateHttpResponseString(false, statusCode, ex.Message, ex);
            }
            
            return (responseString, "application/json", statusCode);
        }
    }
}
