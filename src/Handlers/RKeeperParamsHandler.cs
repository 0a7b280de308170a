/*
 * Accepts an HTTP request whose body is an XML parameter document, keeps a raw copy on disk, and
 * copies selected values from its Parameters element into AppSettings.Default before saving them.
 * Coordinates and tax are parsed as numbers, and the other fields are copied as strings. Any
 * exception from reading, writing, parsing or saving becomes a 500 JSON error; otherwise a 200
 * JSON success body is returned. The caller gets the body, content type and status together as a
 * tuple to send back.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using NorbeRex.Handlers;
using NorbeRex.Helpers;
using rkeeper.Helpers;
using NorbeRex.Properties;
using System.Text;
using System.IO;

namespace NorbeRex.Handlers
{
    public static class RKeeperParamsHandler
    {
        public static (string body, string contentType, int statusCode) Execute(
            System.Net.HttpListenerRequest request
        )
        {
            string jsonResponse;
            // statusCode starts at 200 and changes to 500 only in the catch block.
            int statusCode = 200;
            try
            {
                string body;
                // Read the XML body
                using (Stream stream = request.InputStream)
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // The whole body is decoded as UTF-8, and the request stream is disposed when
                    // the using blocks end.
                    body = reader.ReadToEnd();
                }

                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,  "RKeeperServiceParams");
                string filePath = Path.Combine(folder,"service_params.txt");
                Directory.CreateDirectory(folder);
                // The raw body is written before it is parsed, so even malformed XML is kept on
                // disk. Each call overwrites the previous file, and CreateDirectory does nothing
                // if the folder already exists.
                File.WriteAllText(filePath, body);

                // Parse it as XML
                // Body example: root element containing <Parameters> with <LATITUDE>, <LONGITUDE>.
                XDocument xdoc = XDocument.Parse(body);

                // Extract LATITUDE, LONGITUDE values
                string latValue = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("LATITUDE")
                    ?.Value;
                
                string longValue = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("LONGITUDE")
                    ?.Value;
                
                string taxValue = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("TAX_VALUE")
                    ?.Value;
                
                // MarkUpGoods Params
                
                AppSettings.Default.MARKUP_NAME = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("MARKUP_NAME")
                    ?.Value;
                
                // These string settings, starting with MARKUP_NAME above, are assigned whether or
                // not their element exists. A missing element sets the setting to null rather than
                // keeping its old value.
                AppSettings.Default.MARKUP_MXIK_CODE = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("MARKUP_MXIK_CODE")
                    ?.Value;
                
                AppSettings.Default.MARKUP_PACKAGE_CODE = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("MARKUP_PACKAGE_CODE")
                    ?.Value;
                
                AppSettings.Default.MARKUP_OWNER_TYPE = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("MARKUP_OWNER_TYPE")
                    ?.Value;
                
                // Payme Delivery Service
                
                AppSettings.Default.PAYME_DELIVERY_X_AUTH = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("PAYME_DELIVERY_X_AUTH")
                    ?.Value;
                
                AppSettings.Default.PAYME_DELIVERY_PAYMENT_CODE = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("PAYME_DELIVERY_PAYMENT_CODE")
                    ?.Value;

                // BARAKA_DELIVERY_URL, BARAKA_DELIVERY_USERNAME and BARAKA_DELIVERY_PASSWORD take
                // their values from the PAYME_DELIVERY_URL, PAYME_DELIVERY_USERNAME and
                // PAYME_DELIVERY_PASSWORD elements.
                AppSettings.Default.BARAKA_DELIVERY_URL = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("PAYME_DELIVERY_URL")
                    ?.Value;
                
                AppSettings.Default.BARAKA_DELIVERY_USERNAME = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("PAYME_DELIVERY_USERNAME")
                    ?.Value;

                AppSettings.Default.BARAKA_DELIVERY_PASSWORD = xdoc
                    .Root?.Element("Parameters")
                    ?.Element("PAYME_DELIVERY_PASSWORD")
                    ?.Value;
                
                AppSettings.Default.DeliveryDish = xdoc
                   .Root?.Element("Parameters")
                   ?.Element("DeliveryText")
                   ?.Value;


                // Coordinates are stored only when both elements are present. An unparsable value
                // throws and leads to a 500, after the string settings above were already changed
                // in memory but not saved.
                if (latValue != null && longValue != null)
                {
                    // Convert them to doubles using invariant culture
                    // (dots instead of commas)
                    double latitude = double.Parse(
                        latValue.Replace(',', '.'),
                        CultureInfo.InvariantCulture
                    );
                    // Commas become dots first, so "41,2995" parses as 41.2995. A value with a
                    // thousands separator such as "1,234.5" becomes "1.234.5" and fails to parse.
                    double longitude = double.Parse(
                        longValue.Replace(',', '.'),
                        CultureInfo.InvariantCulture
                    );

                    Logger.Info($"Latitude: {latitude}");
                    Logger.Info($"Longitude: {longitude}");

                    // Store them in app settings
                    AppSettings.Default.RKeeperLatitude = latitude;
                    AppSettings.Default.RKeeperLongitude = longitude;
                }
                else
                {
                    Logger.Info("LATITUDE or LONGITUDE not found in XML");
                }
                
                // Unlike the coordinates, an empty TAX_VALUE is skipped as well as a missing one.
                if (!string.IsNullOrEmpty(taxValue))
                {
                    double tax = double.Parse(
                        taxValue.Replace(',', '.'),
                        CultureInfo.InvariantCulture
                    );
                    Logger.Info($"TAX_VALUE: {tax}");
                    // The cast truncates toward zero: "12,5" becomes 12.5 and is stored as 12.
                    AppSettings.Default.TAX = (int)tax; 
                }
                
                
                // Save the new settings to disk
                AppSettings.Default.Save();



                // Build a JSON response
                statusCode = 200;
                // The success body carries an empty error text and the value from Utils.GetSN().
                jsonResponse = Utils.CreateHttpResponseString(
                    true,
                    statusCode,
                    "",
                    Utils.GetSN()
                );
            }
            catch (Exception ex)
            {
                statusCode = 500;
                // Only the exception message goes into the error response.
                jsonResponse = Utils.CreateHttpResponseString(
                    false,
                    statusCode,
                    errorText: $"{ex.Message}"
                );
            }

            // The content type is application/json for both success and failure.
            return (jsonResponse, "application/json", statusCode);
        }
    }
}
