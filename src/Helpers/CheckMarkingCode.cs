/*
 * Cleans scanned product marking codes, cuts them to a fixed-length prefix, and checks them
 * against a remote HTTP service. MarkingCode strips control characters and then tries five regex
 * layouts in a set order, returning the prefix and a 13- or 14-digit spic. Base64MarkingCode
 * decodes its input first, and Trim shortens a code by its length alone. The two
 * ValidationMarkingCode overloads post JSON with Basic credentials from AppSettings, block until
 * the reply arrives, and map it to a valid/unavailable/message tuple. The spic overload also keeps
 * each returned cashSale value in a static dictionary shared by all calls.
 */
using NorbeRex.Models;
using NorbeRex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace NorbeRex.Helpers;

public static class CheckMarkingCode
{
    /// <summary>
    /// Maps each code to its cashSale value for the life of the process. Only the spic overload of
    /// ValidationMarkingCode writes to it, and it only adds entries, never updates or removes them.
    /// That overload hands callers this same instance, so any change they make shows up here.
    /// </summary>
    private static readonly Dictionary<string, int> CashSaleSpiCs = new();

    /// <summary>
    /// Decodes the Base64 input as UTF-8 and passes it to MarkingCode, so the first element is the
    /// shortened code and the second is the spic. Null or empty input gives (null, null), and
    /// malformed Base64 throws FormatException.
    /// </summary>
    public static (string qrCode, string barcode) Base64MarkingCode(string base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return (null, null);
        }

        var bytes = Convert.FromBase64String(base64);
        var chars = Encoding.UTF8.GetString(bytes);
        return MarkingCode(chars);
    }

    /// <summary>
    /// On null or empty input, the input is returned as-is with a null spic. When no layout
    /// matches, the cleaned input is returned, also with a null spic.
    /// </summary>
    public static (string code, string spic) MarkingCode(string markingCode)
    {
        var deleteUTF8 = true;
        var deleteOriginalTo30 = true;
        var deleteOriginal = true;
        if (string.IsNullOrEmpty(markingCode))
        {
            return (markingCode, null);
        }

        // Control characters must go first because they would count toward the fixed widths. For
        // example, a 0x1D separator before the 93 group would push that group out of position and
        // make pattern1 fail.
        markingCode = RemoveUnicodeCharacters(markingCode);
        // Total lengths are 16+9+6 = 31 for pattern1, 16+15+6 = 37 for pattern3 and 16+9+10 = 35
        // for pattern5, each anchored at both ends. pattern2 is their shared 25-character head
        // with no end anchor, so it matches any longer string that starts the same way. pattern4
        // needs 14 digits followed by 11 characters of any kind.
        var pattern1 = @"^(01\d{14})(21.{7})(93.{4}$)";
        var pattern2 = @"^(01\d{14})(21.{7})";
        var pattern3 = @"^(01\d{14})(21.{13})(93.{4}$)";
        var pattern4 = @"^(\d{14})([\s\S]{7})([\s\S]{4})";
        var pattern5 = @"^(01\d{14})(21.{7})(93.{8}$)";
        var match3 = Regex.Match(markingCode, pattern3);
        var match1 = Regex.Match(markingCode, pattern1);
        var match2 = Regex.Match(markingCode, pattern2);
        var match4 = Regex.Match(markingCode, pattern4);
        var match5 = Regex.Match(markingCode, pattern5);

        // The order of checks matters. The 37-character layout is tested first, and pattern2 only
        // after the exact 31-character pattern1 fails. pattern2 also matches every pattern5
        // string, so the !match5 guard sends those strings to their own branch.
        if (match3.Success)
        {
            if (deleteUTF8)
            {
                var code = match3.Groups[1].Value + match3.Groups[2].Value;
                // Group 1 is "01" followed by 14 digits. If the first of those digits is '0', it
                // is dropped and 13 digits are kept; otherwise all 14 are kept. For example,
                // "0104600000000017" gives "4600000000017", and "0114600000000014" gives
                // "14600000000014".
                var spic = match3.Groups[1].Value[2] == '0'
                    ? match3.Groups[1].Value.Substring(3, 13)
                    : match3.Groups[1].Value.Substring(2, 14);
                return (code, spic);
            }
        }
        else if (match1.Success)
        {
            if (deleteOriginalTo30)
            {
                // For the 31-character layout, the 6-character 93 tail is dropped, which leaves 25
                // characters.
                var code = match1.Groups[1].Value + match1.Groups[2].Value;
                var spic = match1.Groups[1].Value[2] == '0'
                    ? match1.Groups[1].Value.Substring(3, 13)
                    : match1.Groups[1].Value.Substring(2, 14);
                return (code, spic);
            }
        }
        else if (match2.Success && !match5.Success)
        {
            if (deleteOriginalTo30)
            {
                // This also catches strings of 25 or more characters that fit no anchored layout,
                // such as a 31-character code whose tail doesn't start with "93". Everything after
                // the 25th character is discarded.
                var code = match2.Groups[1].Value + match2.Groups[2].Value;
                var spic = match2.Groups[1].Value[2] == '0'
                    ? match2.Groups[1].Value.Substring(3, 13)
                    : match2.Groups[1].Value.Substring(2, 14);
                return (code, spic);
            }
        }
        else if (match5.Success)
        {
            if (deleteOriginal)
            {
                // For the 35-character layout, the 10-character 93 tail is dropped, which leaves
                // 25 characters.
                var code = match5.Groups[1].Value + match5.Groups[2].Value;
                var spic = match5.Groups[1].Value[2] == '0'
                    ? match5.Groups[1].Value.Substring(3, 13)
                    : match5.Groups[1].Value.Substring(2, 14);
                return (code, spic);
            }
        }
        else if (match4.Success)
        {
            if (deleteOriginal)
            {
                // This is the fallback for codes without the "01" and "21" markers. It needs at
                // least 25 characters but keeps only the first 21. The spic is the 14 leading
                // digits, reduced to 13 when the first digit is '0'.
                var code = match4.Groups[1].Value + match4.Groups[2].Value;
                var spic = match4.Groups[1].Value[0] == '0'
                    ? match4.Groups[1].Value.Substring(1, 13)
                    : match4.Groups[1].Value;
                return (code, spic);
            }
        }

        return (markingCode, null);
    }

    /// <summary>
    /// Cuts by total length only. The 31-, 35- and 37-character cuts agree with MarkingCode: 31, 35
    /// and 46 keep 25; 37, 83, 84, 90 and 91 keep 31; 29 keeps 21. Any other length is returned
    /// unchanged, and null throws on Length.
    /// </summary>
    public static string Trim(string markingCode)
    {
        string trimmed = null;
        switch (markingCode.Length)
        {
            case 29:
            {
                trimmed = markingCode.Substring(0, 21);
                break;
            }
            case 31:
            case 35:
            case 46:
            {
                trimmed = markingCode.Substring(0, 25);
                break;
            }
            case 37:
            case 83:
            case 84:
            {
                trimmed = markingCode.Substring(0, 31);
                break;
            }
            case 90:
            case 91:
            {
                trimmed = markingCode.Substring(0, 31);
                break;
            }
            default:
            {
                trimmed = markingCode;
                break;
            }
        }

        return trimmed;
    }

    /// <summary>
    /// The range also covers DEL and the 0x80–0x9F block, while printable non-ASCII letters are
    /// kept. Null input makes Regex.Replace throw ArgumentNullException.
    /// </summary>
    public static string RemoveUnicodeCharacters(string input)
    {
        // Define a regex pattern for removing unwanted Unicode characters, including control characters
        const string pattern = @"[\u0000-\u001F\u007F-\u009F]"; // Removes ASCII control characters

        // Remove matching characters
        return Regex.Replace(input, pattern, "");
    }

    /// <summary>
    /// If AllowValidationMarkingCode is off, this returns (true, false, null) without any network
    /// call. Only an explicit success=false reply gives isTasnifNotAvailable = false. An HTTP
    /// error, status 500, a body without "success", or any exception marks the check as
    /// unavailable, not refused.
    /// </summary>
    public static (bool isValid, bool isTasnifNotAvailable, string errorMsg) ValidationMarkingCode(string tin,
        ValidationMarkingCodeProductModel[] products)
    {
        if (AppSettings.Default.AllowValidationMarkingCode)
        {
            var request = new
            {
                vatRegCode = tin,
                operationCode = 0,
                products
            };

            var login = AppSettings.Default.ValidationMarkingCodeLogin;
            var password = AppSettings.Default.ValidationMarkingCodePass;
            var json = JsonConvert.SerializeObject(request);

            try
            {
                // A new client is created on every call with proxy use switched off. The 5-second
                // timeout raises an exception that the catch below handles.
                using var httpClient = new HttpClient(new HttpClientHandler
                {
                    Proxy = null,
                    UseProxy = false
                });
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));
                // Non-ASCII characters in the login or password become '?' when ASCII-encoded.
                var basicAuthString = login + ":" + password; // your credentials
                var basicAuthData = Convert.ToBase64String(Encoding.ASCII.GetBytes(basicAuthString));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basicAuthData);

                // .Result blocks the thread until the reply arrives or the timeout expires.
                // Failures come wrapped in AggregateException, so the catch walks down to the
                // innermost exception. A body that isn't a JSON object makes JObject.Parse throw,
                // which also lands in that catch.
                using var response = httpClient
                    .PostAsync($"https://tasnif.soliq.uz/api/cl-api/marking/validation-onkm",
                        new StringContent(json, Encoding.UTF8, "application/json")).Result;
                var result = response.Content.ReadAsStringAsync().Result;
                if (response.IsSuccessStatusCode)
                {
                    Logger.Info($"CheckMarkingCode.ValidationmarkingCode StatusCode:{response.StatusCode}, json: {json}, result: {result}");
                    var reply = JObject.Parse(result);

                    if (reply?["success"] != null)
                    {
                        // The value is parsed from its string form, so both JSON true (rendered
                        // "True") and the string "true" pass.
                        if (bool.TryParse(reply["success"].ToString(), out var success) && success)
                        {
                            return (true, false, null);
                        }
                        else
                        {
                            // Each of messageRu and the code goes on its own line when present. If
                            // both are missing, the message is empty and the result is still
                            // invalid.
                            var reasonRu = reply["messageRu"]?.ToString();
                            var code = reply["code"]?.ToString();
                            var message = new StringBuilder();

                            if (!string.IsNullOrEmpty(reasonRu))
                            {
                                message.AppendLine(reasonRu);
                            }

                            if (!string.IsNullOrEmpty(code))
                            {
                                message.AppendLine("Код ошибки: " + code);
                            }

                            // Return the extracted reason
                            return (false, false, message.ToString());
                        }
                    }
                    else if (reply?["status"] != null && reply["status"].ToString() == "500")
                    {
                        // A 2xx reply can still carry status 500 in its body; this is treated as
                        // unavailable, not as a refusal.
                        return (false, true, "Сервис налоговой для проверки маркировки не доступен!");
                    }
                }
                else
                {
                    Logger.Warn($"CheckMarkingCode.ValidationmarkingCode StatusCode:{response.StatusCode}, json: {json}, result: {result}");
                    // Return an error message if the request fails
                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        return (false, true, "Сервис налоговой для проверки маркировки не доступен.");
                    }
                }
                // This is reached for a non-500 HTTP error, or for a 2xx body with neither
                // "success" nor status 500. In both cases the raw body becomes the message.
                return (false, true, result);
            }
            catch (Exception e)
            {
                Logger.Error(e, "CheckMarkingCode.ValidationmarkingCode error, json: " + json);
                var error = e;
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                return (false, true, error.Message);
            }
        }
        else
        {
            return (true, false, null);
        }
    }

    /// <summary>
    /// Only codes missing from CashSaleSpiCs cause a request. If all of them are cached, or the
    /// array is empty, this returns success with the cache and makes no network call. A null array
    /// throws before the try block.
    /// </summary>
    public static (bool isValidated, bool unavailable, string message, Dictionary<string, int> cashSaleSpiC) ValidationMarkingCode(string[] spics)
    {
        var newSpics = new List<string>();
        foreach (var spic in spics)
        {
            if (!CashSaleSpiCs.ContainsKey(spic))
            {
                newSpics.Add(spic);
            }
        }

        if (newSpics.Count > 0)
        {
            var login = AppSettings.Default.ValidationMarkingCodeLogin;
            var password = AppSettings.Default.ValidationMarkingCodePass;
            // The whole spics array is posted, including codes that are already cached.
            var json = JsonConvert.SerializeObject(spics);

            try
            {
                using var httpClient = new HttpClient(new HttpClientHandler
                {
                    Proxy = null,
                    UseProxy = false
                });
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));
                var basicAuthString = login + ":" + password; // your credentials
                var basicAuthData = Convert.ToBase64String(Encoding.ASCII.GetBytes(basicAuthString));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basicAuthData);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = httpClient
                    .PostAsync($"https://tasnif.soliq.uz/api/cl-api/integration-mxik/check/hazelcast?lang=ru",
                        content).Result;
                var result = response.Content.ReadAsStringAsync().Result;
                if (response.IsSuccessStatusCode)
                {
                    Logger.Info($"CheckMarkingCode.ValidationmarkingCode StatusCode:{response.StatusCode}, json: {json}, result: {result}");
                    var reply = JObject.Parse(result);

                    if (reply?["success"] != null)
                    {
                        if (bool.TryParse(reply["success"].ToString(), out var success) && success)
                        {
                            var cashSaleSpiC = new Dictionary<string, int>();
                            // Each data item adds mxikCode → info.cashSale to a local map. A
                            // missing cashSale becomes 0, items without an mxikCode are skipped,
                            // and a non-integer cashSale throws into the catch.
                            if (reply["data"] is JArray jArray)
                            {
                                foreach (JToken token in jArray)
                                {
                                    var mxikCode = token["mxikCode"]?.ToString();
                                    var cashSale = token["info"]?["cashSale"]?.Value<int>() ?? 0;

                                    if (!string.IsNullOrEmpty(mxikCode))
                                    {
                                        cashSaleSpiC[mxikCode] = cashSale;
                                    }
                                }
                            }

                            // Existing cache entries are never overwritten, and a failing Add is
                            // ignored. Requested codes that are absent from the reply stay
                            // uncached and are requested again on the next call.
                            if (cashSaleSpiC.Count > 0)
                            {
                                foreach (var pair in cashSaleSpiC)
                                {
                                    if (!CashSaleSpiCs.ContainsKey(pair.Key))
                                    {
                                        try
                                        {
                                            CashSaleSpiCs.Add(pair.Key, pair.Value);
                                        }
                                        catch
                                        {
                                            // ignored
                                        }
                                    }
                                }
                            }

                            // This returns the shared cache itself, so it holds results from
                            // earlier calls as well as this one.
                            return (true, false, null, CashSaleSpiCs);
                        }
                        else
                        {
                            // This endpoint's refusal text comes from "reason", not "messageRu".
                            // The dictionary is null on every failure.
                            var reasonRu = reply["reason"]?.ToString();
                            var code = reply["code"]?.ToString();
                            var message = new StringBuilder();

                            if (!string.IsNullOrEmpty(reasonRu))
                            {
                                message.AppendLine(reasonRu);
                            }

                            if (!string.IsNullOrEmpty(code))
                            {
                                message.AppendLine("Код ошибки: " + code);
                            }

                            // Return the extracted reason
                            return (false, false, message.ToString(), null);
                        }
                    }
                    else if (reply?["status"] != null && reply["status"].ToString() == "500")
                    {
                        return (false, true, "Сервис налоговой для проверки маркировки не доступен!", null);
                    }
                }
                else
                {
                    Logger.Warn($"CheckMarkingCode.ValidationmarkingCode StatusCode:{response.StatusCode}, json: {json}, result: {result}");
                    // Return an error message if the request fails
                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        return (false, true, "Сервис налоговой для проверки маркировки не доступен.", null);
                    }
                }
                return (false, true, result, null);
            }
            catch (Exception e)
            {
                Logger.Error(e, "CheckMarkingCode.ValidationmarkingCode error, json: " + json);
                var error = e;
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                return (false, true, error.Message, null);
            }
        }
        
        return (true, false, null, CashSaleSpiCs);
    }
}
