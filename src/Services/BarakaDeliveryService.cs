/*
 * Asks the delivery service about one order and returns its driver's PINFL. It returns null for a
 * missing setting, an HTTP error, an absent field or an exception.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NorbeRex.Helpers;
using NorbeRex.Properties;

namespace NorbeRex.Services;

/// <summary>
/// Служба доставки: ПИНФЛ водителя, который везёт заказ (AppSettings.BARAKA_DELIVERY_*).
/// </summary>
public static class BarakaDeliveryService
{
    /// <summary>
    /// GET {BARAKA_DELIVERY_URL}/orders/{orderId} с Basic-авторизацией; ПИНФЛ берётся из
    /// driver.pinfl ответа. null, если его получить нельзя.
    /// </summary>
    public static async Task<string> GetDriverPinflAsync(string orderId)
    {
        var url = AppSettings.Default.BARAKA_DELIVERY_URL;
        // Nothing is requested when the URL or the order id is blank.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(orderId)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Basic credentials are "username:password" encoded as UTF-8, then Base64.
            var credentials = Encoding.UTF8.GetBytes($"{AppSettings.Default.BARAKA_DELIVERY_USERNAME}:{AppSettings.Default.BARAKA_DELIVERY_PASSWORD}");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));

            // Trimming the slash avoids "//orders", and the id is escaped, so "A 1" becomes
            // "A%201".
            var response = await http.GetAsync($"{url.TrimEnd('/')}/orders/{Uri.EscapeDataString(orderId)}").ConfigureAwait(false);
            // Read before the status check so that error bodies reach the log.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn($"BarakaDeliveryService -> GetDriverPinflAsync -> {(int)response.StatusCode}: {body}");
                return null;
            }
            var pinfl = JObject.Parse(body)["driver"]?["pinfl"]?.ToString();
            // A missing driver, a missing pinfl or a blank value all give null.
            return string.IsNullOrWhiteSpace(pinfl) ? null : pinfl;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "BarakaDeliveryService -> GetDriverPinflAsync, orderId: " + orderId);
            return null;
        }
    }
}
