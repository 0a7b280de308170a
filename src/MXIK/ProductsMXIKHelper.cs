using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NorbeRex.Dbs;
using NorbeRex.Helpers;

namespace NorbeRex.MXIK;

/// <summary>
/// Дозагружает в products.db коды упаковок ИКПУ, которого там нет, из классификатора tasnif.
/// </summary>
internal static class ProductsMXIKHelper
{
    /// <summary>
    /// Сохраняет все упаковки ИКПУ с признаками маркировки (label) и продажи за наличные
    /// (cashSale) из ответа, 0 где их нет. Возвращает true, если сохранена хотя бы одна.
    /// </summary>
    public static bool FetchAndSave(string spic)
    {
        if (string.IsNullOrWhiteSpace(spic)) return false;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("https://tasnif.soliq.uz"), Timeout = TimeSpan.FromSeconds(10) };
            var response = http.GetAsync("api/cls-api/mxik/get/by-mxik?mxikCode=" + spic).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return false;

            var data = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var packageCodes = (data["packages"] as JArray)?
                .Select(p => p?["code"]?.ToString())
                .Where(code => !string.IsNullOrEmpty(code))
                .ToList();
            if (packageCodes == null || packageCodes.Count == 0) return false;

            ProductsDbManager.InsertSingle(spic, packageCodes, data["label"]?.Value<int?>() ?? 0, data["cashSale"]?.Value<int?>() ?? 0);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "ProductsMXIKHelper.FetchAndSave, spic: " + spic);
            return false;
        }
    }
}
