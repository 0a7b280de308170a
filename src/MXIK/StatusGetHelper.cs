/*
 * Answers an HTTP request whose path carries a classifier code by looking the code up on the
 * classifier service and replying "valid" or "invalid" as plain text. GetPackageCode performs the
 * lookup and also returns the code of the first listed package.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using MXIKService.Helpers;
using NorbeRex.Helpers;

namespace NorbeRex.MXIK;

internal static class StatusGetHelper
{
    /// <summary>
    /// Splitting "/status/123" on '/' gives ["", "status", "123"], so segment 2 is the second path
    /// component. Shorter paths reply "invalid" without a lookup. The lookup blocks this thread
    /// until it finishes.
    /// </summary>
    public static (string Json, string ContentType) Execute(HttpListenerRequest request)
    {
        string status = "invalid";

        var pathSegments = request.Url.AbsolutePath.Split('/');
        if (pathSegments.Length >= 3)
        {
            var (packageCode, success) = GetPackageCode(pathSegments[2]).Result;
            if (success)
            {
                status = "valid";
            }
        }
        return (status, "text/plain");
    }

    /// <summary>
    /// Success is true for any success status with parseable JSON, even when no packages are
    /// listed, in which case the package code is null. A blank code, a non-success status, a
    /// timeout after 10 seconds or any exception gives (null, false).
    /// </summary>
    public static async Task<(string? PackageCode, bool Success)> GetPackageCode(string mxik)
    {
        if (!string.IsNullOrWhiteSpace(mxik))
        {
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri("https://tasnif.soliq.uz") };
                http.Timeout = TimeSpan.FromSeconds(10);
                var request = new HttpRequestMessage(HttpMethod.Get, "api/cls-api/mxik/get/by-mxik?mxikCode=" + mxik);

                var response = await http.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var resultStr = await response.Content.ReadAsStringAsync();
                    var responseData = JObject.Parse(resultStr);

                    if (responseData["packages"] != null)
                    {
                        var packages = (JArray)responseData["packages"]!;
                        if (packages != null && packages.Count > 0)
                            return (packages[0]?["code"]?.ToString(), true);
                    }

                    return (null, true);
                }
            }
            catch (Exception exp)
            {
                NorbeRex.Helpers.Logger.Error(exp, "error: " + exp.Message + ", mxik: " + mxik);
            }
        }
        return (null, false);
    }
}
