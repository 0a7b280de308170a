/*
 * Stores a posted JSON array of marking labels through MarkingDbManager, leaving out labels that
 * MarkingDbManager.HasInDb already reports. An empty body is answered with success true without
 * touching the database. Bad JSON or a database error is answered with success false and the
 * exception message, and no status code is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using Newtonsoft.Json;


namespace NorbeRex.Handlers
{
    internal static class MarkingInsertPostHandler
    {
        public static (string, string) Execute(HttpListenerRequest request)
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
                
                // Only an empty body skips the database; a body that is an empty array still
                // reaches Insert.
                if (!string.IsNullOrEmpty(requestContent))
                {
                    var list = JsonConvert.DeserializeObject<List<string>>(requestContent);
                    
                    try
                    {
                        // i advances only when a label is kept, because RemoveAt shifts the next
                        // item into slot i, e.g. for [a,b,c] with b already stored: a is kept (i
                        // becomes 1), b is removed, then c is checked at i=1.
                        int i = 0;

                        while (i < list.Count)
                        {
                            var label = list[i];
                            // Every label is checked against the database before any insert, so a
                            // label repeated within one request passes the check each time and all
                            // its copies reach Insert.
                            if (MarkingDbManager.HasInDb(label))
                            {
                                list.RemoveAt(i);
                            }
                            else
                            {
                                i++;
                            }
                        }
                        
                        // Insert receives the filtered list even when filtering left it empty.
                        MarkingDbManager.Insert(list);
                    }
                    catch (Exception ex)
                    {
                        // Logs the labels left after filtering, then rethrows so the outer catch
                        // builds the failure response.
                        Logger.Error(ex, $"MarkingInsertPostHelper -> MarkingDbManager.Insert error labels: {string.Join(", ", list)}");
                        throw;
                    }
                }
                
                responseString = JsonConvert.SerializeObject(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                responseString = JsonConvert.SerializeObject(new
                {
                    success = false,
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
        }
        
        private class ResultModel : RequestProduct
        {
            public bool Permitted { get; set; } = true;
            public bool IsMarking {get; set;}
            public string PCml {get; set;}
            public string Error {get; set;}

        }
    }
}
