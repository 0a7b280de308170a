/*
 * Checks a posted JSON array of products against the local product database and replies with JSON
 * carrying a result flag and a message. Each product whose code and package pair fails
 * ProductsDbManager.HasMXIK adds its name and the returned message as one line. The result is true
 * only when no line was added, and the text is passed through Translate.
 */
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using MXIKService.Helpers;
using System.Collections.Generic;

namespace NorbeRex.MXIK;

internal static class StatusPostHelper
{
    public static (string Json, string ContentType) Execute(HttpListenerRequest request)
    {
        try
        {
            string requestBody;
            using (Stream body = request.InputStream)
            {
                using var reader = new StreamReader(body, Encoding.UTF8);
                requestBody = reader.ReadToEnd();
            }

            var requestProducts = JsonConvert.DeserializeObject<List<RequestProduct>>(requestBody);

            StringBuilder sbError = new StringBuilder();

            // A body that is JSON null deserializes to null, so the loop throws and the catch
            // below replies with result false and the exception message.
            foreach (var requestProduct in requestProducts!)
            {
                var (hasMxikPc, pcStatus, _, message) = ProductsDbManager.HasMXIK(requestProduct.Mxik, requestProduct.PC);
                if (!hasMxikPc)
                {
                    // A line break goes before every entry except the first, so the message has
                    // one line per failing product.
                    if (sbError.Length > 0)
                    {
                        sbError.AppendLine();
                    }
                    sbError.Append(requestProduct.ProductName + ". " + message);
                }
            }

            if (sbError.Length > 0)
                Logger.Error(string.Format("MXIK error: {0}", sbError));
            return (
                JsonConvert.SerializeObject(new { result = sbError.Length <= 0, msg = sbError.ToString().Translate() }),
                "application/json"
            );
        }
        catch (Exception exp)
        {
            return (
                JsonConvert.SerializeObject(new { result = false, msg = exp.Message }),
                "application/json"
            );
        }
    }

    #region Private Classes For Serialization
    /// <summary>
    /// Shape of one posted array element, bound by property name during deserialization.
    /// </summary>
    class RequestProduct
    {
        public string? Mxik { get; set; }
        public string? PC { get; set; }
        public string? ProductName { get; set; }

    }
    #endregion
}
