/*
 * Fetches VAT settings from a remote HTTP endpoint at most once per local calendar day and stores
 * them in application settings. EnsureDailyAsync compares the stored check date with today and
 * only then calls RefreshAsync. RefreshAsync needs the INN and terminal ID, runs one refresh at a
 * time, queries the endpoint twice (with and without the terminal ID) and saves the merged result
 * only when both calls succeed. GetVatInfoResponse turns a failed status or a body with
 * success=false into null, so a failed refresh leaves the settings and the check date as they were
 * and a later call tries again.
 */
using NorbeRex.Helpers;
using NorbeRex.MXIKService;
using NorbeRex.Properties;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeRex.Services;

public static class VatInfoService
{
    private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    private const string BaseUrl = "https://txkm.soliq.uz/api/txkm-api/ccm-api/info/check/is-vat";

    public static async Task EnsureDailyAsync()
    {
        // Uses the same yyyy-MM-dd local format that RefreshAsync writes, so a plain string
        // compare matches only a check made earlier today.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (AppSettings.Default.VatInfoLastCheckDate == today)
            return;
        await RefreshAsync().ConfigureAwait(false);
    }

    public static async Task<bool> RefreshAsync()
    {
        string inn = AppSettings.Default.INN;
        string terminalId = MyHttpService.Info?.TerminalID;

        // Both values are part of the query URL. If either is missing, nothing is requested and
        // the check date is not stamped, so the next EnsureDailyAsync tries again.
        if (string.IsNullOrEmpty(inn) || string.IsNullOrEmpty(terminalId))
        {
            Logger.Warn($"VatInfoService -> RefreshAsync -> skip: INN='{inn}', TerminalID='{terminalId}'");
            return false;
        }

        // The one-slot semaphore serializes refreshes. A second caller waits, then runs its own
        // full refresh instead of reusing the first result.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var url = $"{BaseUrl}/{inn}?terminalId={terminalId}";

            var urlWithoutTerminalId = $"{BaseUrl}/{inn}";

            var modelWithTerminalId = await GetVatInfoResponse(url).ConfigureAwait(false);
            var model = await GetVatInfoResponse(urlWithoutTerminalId).ConfigureAwait(false);

            // Settings are written only when both responses are valid, so a half-updated set is
            // never saved.
            if (modelWithTerminalId == null || model == null)
                return false;

            // Percent and fractional sale come only from the terminal-specific answer. Cash sale
            // is allowed if either answer allows it: terminal false and INN-wide true gives true.
            AppSettings.Default.VatPercent = modelWithTerminalId.percent;
            AppSettings.Default.CashSaleAllowed = modelWithTerminalId.cashSaleAllowed || model.cashSaleAllowed;
            AppSettings.Default.FractionalSale = modelWithTerminalId.fractionalSale;
            // Stamped only after success, which is what lets EnsureDailyAsync skip the rest of the
            // day.
            AppSettings.Default.VatInfoLastCheckDate = DateTime.Now.ToString("yyyy-MM-dd");
            AppSettings.Default.Save();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"VatInfoService -> RefreshAsync -> Error: {ex}");
            return false;
        }
        finally
        {
            // Released in finally so a thrown request cannot block every later refresh.
            _gate.Release();
        }
    }

    private static async Task<VatInfoResponseModel> GetVatInfoResponse(string url)
    {
        using HttpClient client = GetClient();
        HttpResponseMessage resp = await client.GetAsync(url).ConfigureAwait(false);
        // The body is read before the status check so that error responses are logged with their
        // content.
        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            Logger.Warn($"VatInfoService -> RefreshAsync -> {(int)resp.StatusCode}: {body}");
            return null;
        }
        // A body of "null" deserializes to null, and that is handled the same way as
        // success=false.
        VatInfoResponseModel model = JsonConvert.DeserializeObject<VatInfoResponseModel>(body);
        if (model == null || !model.success)
        {
            Logger.Warn("VatInfoService -> RefreshAsync -> not success: " + body);
            return null;
        }
        Logger.Info(
            $"VatInfoService -> RefreshAsync -> url={url}, percent={model.percent}, cashSaleAllowed={model.cashSaleAllowed}, fractionalSale={model.fractionalSale}");
        return model;
    }

    private static HttpClient GetClient()
    {
        // This static setting is process-wide and is reassigned each time a client is created.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        HttpClient client = new HttpClient(new HttpClientHandler());
        client.Timeout = TimeSpan.FromSeconds(30.0);
        return client;
    }
    
    private class VatInfoResponseModel
    {
        public bool success { get; set; }
        public string reason { get; set; }
        public bool data { get; set; }

        /// <summary>
        /// Nullable, so a missing or null percent key stays null instead of becoming 0.
        /// </summary>
        public int? percent { get; set; }

        public bool cashSaleAllowed { get; set; }
        public bool fractionalSale { get; set; }
    }
}
