/*
 * Client for a remote API that lists orders lacking fiscal data and uploads that data, keyed by
 * RestaurantId from settings. Every call builds a fresh HttpClient through GetClient, which first
 * refreshes the shared bearer token through GetToken when the token is empty or older than five
 * minutes. On a 401, a public method fetches a new token once, waits sleepTime and calls itself
 * again. The isGettingToken flag, shared by both methods, prevents a second refresh inside that
 * retry. Errors are logged rather than passed to callers.
 */
using NorbeRex.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeRex.Services
{
    public static class ResidentApiService
    {
        #region ===Fields===
        /// <summary>
        /// Empty until the first successful token call; shared by all requests and replaced on each
        /// refresh.
        /// </summary>
        public static string authenToken = "";
        
        /// <summary>
        /// Set at class load, so the first freshness check turns on authenToken being empty rather
        /// than on age.
        /// </summary>
        private static DateTime lastGetTokenDate = DateTime.Now;
        private static bool isGettingToken = false;
        /// <summary>
        /// Milliseconds paused after a token refresh before the retry.
        /// </summary>
        private static int sleepTime = 500;
        
        private static string url = "https://resident-api.example";
        #endregion

        #region ===Public===
        public static async Task<List<string>> GetOrdersWithoutFiscalInfo()
        {
            // With an empty RestaurantId no request is made and null is returned.
            var restaurantId = Properties.AppSettings.Default.RestaurantId;
            if (!string.IsNullOrEmpty(restaurantId))
            {
                try
                {
                    using var client = GetClient();
                    using var result = await client.GetAsync("api/order/GetOrdersWithoutFiscalInfo?restaurantId=" + restaurantId);
                    if (result.IsSuccessStatusCode)
                    {
                        var resp = JsonConvert.DeserializeObject<ResponseModel<List<string>>>(await result.Content.ReadAsStringAsync());
                        // Returns the Result list of the response envelope; IsSuccess and Message
                        // are not checked.
                        return resp.Result;
                    }
                    if (result.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // When isGettingToken is already set, as it is inside the retry below, a
                        // second 401 is not retried and the method falls through to return null.
                        if (!isGettingToken)
                        {
                            isGettingToken = true;
                            try
                            {
                                await GetToken();
                                Thread.Sleep(sleepTime);
                                // Recursive retry with the new token; its result, null included,
                                // is returned as is.
                                return await GetOrdersWithoutFiscalInfo();
                            }
                            finally { isGettingToken = false; }
                        }
                    }
                    else
                    {
                        var str = await result.Content.ReadAsStringAsync();
                        Logger.Warn($"ResidentApiService GetOrdersWithoutFiscalInfo result:{str}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"ResidentApiService GetOrdersWithoutFiscalInfo error", e);
                }
            }
            // Null covers a missing RestaurantId, a non-401 failure, an exception or a repeated
            // 401.
            return null;
        }

        public static async Task SetFiscalInfo(List<FiscalInfoModel> infos)
        {
            try
            {
                var restaurantId = Properties.AppSettings.Default.RestaurantId;
                if (!string.IsNullOrEmpty(restaurantId))
                {
                    using var client = GetClient();
                    var stringContent = new StringContent(JsonConvert.SerializeObject(infos), Encoding.UTF8, "application/json");
                    // .Result waits synchronously for the POST to finish.
                    using var result = client.PostAsync("api/order/SetFiscalInfo?restaurantId=" + restaurantId, stringContent).Result;
                    if (result.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Same single-refresh rule as above; a failure in the retry is handled
                        // inside the recursive call.
                        if (!isGettingToken)
                        {
                            isGettingToken = true;
                            try
                            {
                                await GetToken();
                                Thread.Sleep(sleepTime);
                                await SetFiscalInfo(infos);
                            }
                            finally { isGettingToken = false; }
                        }
                    }
                    else if (!result.IsSuccessStatusCode)
                    {
                        var str = await result.Content.ReadAsStringAsync();
                        Logger.Warn($"ResidentApiService SetFiscalInfo result:{str}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error($"ResidentApiService SetFiscalInfo error", e);
            }
        }
        #endregion

        #region ===Private===
        /// <summary>
        /// Each call sets the process-wide TLS 1.2 and Expect100Continue settings; the caller owns
        /// the returned client and disposes it.
        /// </summary>
        private static HttpClient GetClient(bool withToken = true)
        {
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var handler = new HttpClientHandler();
                var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromMinutes(5),
                    BaseAddress = new Uri(url)
                };
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (withToken)
                {
                    // Example: with a token fetched six minutes ago, the time plus 5 minutes is
                    // already past, so the token is refreshed before the header is set.
                    if (string.IsNullOrEmpty(authenToken) || lastGetTokenDate.AddMinutes(5) < DateTime.Now)
                    {
                        // Blocks until the refresh ends; if the token call fails, the old or empty
                        // token is still attached.
                        GetToken().Wait();
                    }
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authenToken);
                }
                return client;
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Builds its client with GetClient(false) so it does not re-enter the refresh. On a
        /// non-success status nothing changes, so the next GetClient tries again.
        /// </summary>
        private static async Task GetToken()
        {
            try
            {
                using var client = GetClient(false);
                var stringContent = new StringContent(JsonConvert.SerializeObject(new TokenData(Properties.AppSettings.Default.ResidentApiLogin, Properties.AppSettings.Default.ResidentApiPassword)), Encoding.UTF8, "application/json");
                using var result = client.PostAsync("api/account/token", stringContent).Result;
                if (result.IsSuccessStatusCode)
                {
                    // The response JSON is read into TokenData and only its token is kept.
                    authenToken = JsonConvert.DeserializeObject<TokenData>(await result.Content.ReadAsStringAsync()).token;
                    lastGetTokenDate = DateTime.Now;
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }
        #endregion
    }
    
    /// <summary>
    /// One shape serves both directions: the credentials constructor builds the login body
    /// (userName, password, token null), and the parameterless constructor lets Json.NET build it
    /// from the response.
    /// </summary>
    public class TokenData
    {
        public TokenData(string username, string password)
        {
            this.userName = username;
            this.password = password;
        }
        public TokenData() { }

        public string userName { get; set; }

        public string password { get; set; }

        public string token { get; set; }
    }
    
    /// <summary>
    /// Envelope that the API's JSON is read into; Success and Error return a new instance and leave
    /// the current one unchanged.
    /// </summary>
    public class ResponseModel<T>
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public T Result { get; set; }
        public ResponseModel<T> Success(T result)
        {
            return new ResponseModel<T>() { IsSuccess = true, Message = "", Result = result };
        }
        public ResponseModel<T> Error(string message)
        {
            return new ResponseModel<T>() { IsSuccess = false, Message = message };
        }
    }
}
