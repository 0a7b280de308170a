/*
 * Runs an HttpListener on the configured port and routes each request by path and method to a
 * handler, writing the handler's text back as UTF-8. Start opens the listener, launches the accept
 * loop and refreshes Info in the background. Stop clears the shared listener field, and that is
 * what ends the loop. Each request runs on its own task and is counted in ActiveRequests while it
 * is handled. After the response is closed, a result may run a follow-up action and queue its
 * receipt to Multibank.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Handlers;
using NorbeRex.Helpers;
using NorbeRex.MXIK;
using NorbeRex.Properties;
using NorbeRex.Services;
using rkeeper.Helpers;

namespace NorbeRex.MXIKService
{
    /// <summary>
    /// Локальный HTTP-сервер, к которому обращаются кассовые системы (iiko, r_keeper, локальная касса).
    /// </summary>
    public static class MyHttpService
    {
        /// <summary>
        /// The single live listener, null when stopped; the accept loop compares its own listener
        /// against this field to know whether it is still current.
        /// </summary>
        private static HttpListener _listener;
        /// <summary>
        /// Changed only through Interlocked in HandleAsync and read through Volatile.
        /// </summary>
        private static int _activeRequests;

        public static IMemoryCache MemoryCache { get; } = new MemoryCache(new MemoryCacheOptions());

        /// <summary>
        /// Последний успешный ответ GetInfo фискального модуля.
        /// </summary>
        public static GetInfoResultModel Info { get; set; }

        public static bool ZReportOpened { get; set; }

        /// <summary>
        /// Число запросов, которые обрабатываются прямо сейчас.
        /// </summary>
        public static int ActiveRequests => Volatile.Read(ref _activeRequests);

        public static void Start()
        {
            // A second Start while running does nothing, so a new port only takes effect after
            // Stop.
            if (_listener != null) return;

            _listener = new HttpListener();
            // The + wildcard accepts requests for any host name on that port, not only localhost.
            _listener.Prefixes.Add($"http://+:{AppSettings.Default.Port}/");
            _listener.Start();
            Logger.Info($"MyHttpService: listening on port {AppSettings.Default.Port}");

            // The loop gets its own reference so that after Stop or a restart it sees the field
            // differ and exits, instead of running alongside the new loop.
            var listener = _listener;
            Task.Run(() => ListenAsync(listener));
            // Runs in the background, so Start returns without waiting for the fiscal module.
            UpdateFiscal();
        }

        public static void Stop()
        {
            var listener = _listener;
            // The field is cleared before Close so the pending GetContextAsync failure is treated
            // as shutdown and not logged as an error.
            _listener = null;
            try
            {
                listener?.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "MyHttpService.Stop");
            }
        }

        /// <summary>
        /// Обновляет Info из фискального модуля (после смены модуля в настройках).
        /// </summary>
        public static void UpdateFiscal()
        {
            Task.Run(async () =>
            {
                try
                {
                    var result = await new FiscalDrive().GetInfo().ConfigureAwait(false);
                    // A failed or empty reply keeps the previous Info.
                    if (result.Result != null) Info = result.Result;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "MyHttpService.UpdateFiscal");
                }
            });
        }

        /// <summary>
        /// Обновляет сведения о контрагенте из Multibank (после смены сервера Multibank).
        /// </summary>
        public static void UpdateContractor()
        {
            Task.Run(async () =>
            {
                try
                {
                    // The returned data is discarded here; only failures are logged.
                    await MultibankApiService.GetContragents(null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "MyHttpService.UpdateContractor");
                }
            });
        }

        private static async Task ListenAsync(HttpListener listener)
        {
            // Exits once Stop or a new Start has replaced the field.
            while (_listener == listener)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (_listener != listener) break;
                    Logger.Error(ex, "MyHttpService.ListenAsync");
                    // Other accept errors are logged and the loop keeps waiting.
                    continue;
                }
                // Not awaited, so a slow request never delays accepting the next one.
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private static async Task HandleAsync(HttpListenerContext context)
        {
            // Incremented before any work and decremented in finally, so the count stays right
            // even when writing the response throws.
            Interlocked.Increment(ref _activeRequests);
            try
            {
                RouteResult result;
                try
                {
                    result = await RouteAsync(context.Request).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"MyHttpService -> {context.Request.Url.AbsolutePath}");
                    // A handler exception becomes a 500 reply whose body carries the exception
                    // message.
                    result = new RouteResult(Utils.CreateHttpResponseString(false, 500, errorText: ex.Message), statusCode: 500);
                }

                // Null content is sent as an empty body. ContentLength64 takes the byte count, not
                // the string length, because Cyrillic letters take two bytes each in UTF-8.
                var buffer = Encoding.UTF8.GetBytes(result.Content ?? "");
                context.Response.StatusCode = result.StatusCode;
                context.Response.ContentType = result.ContentType;
                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                // The client is answered before the follow-up work below, so it never waits on
                // Multibank.
                context.Response.Close();

                result.AfterResponse?.Invoke();
                // A receipt is sent only when the setting allows it; otherwise it is dropped.
                if (result.MultibankReceipt != null && AppSettings.Default.AllowSendReceiptToMultibank)
                {
                    await MultibankApiService.SendOperationsQueue(result.MultibankReceipt, "receipt").ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "MyHttpService.HandleAsync");
            }
            finally
            {
                Interlocked.Decrement(ref _activeRequests);
            }
        }

        private static async Task<RouteResult> RouteAsync(HttpListenerRequest request)
        {
            // Trailing slashes are dropped and case is folded, so "/IIKO/" matches "/iiko" and
            // "/mxik/" falls into the POST "/mxik" case, not the GET prefix below. The root path
            // becomes empty and goes to the fallback.
            var path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            var isPost = request.HttpMethod == "POST";
            var isGet = request.HttpMethod == "GET";

            // A known path with the wrong method gets MethodNotAllowed instead of reaching the
            // fallback.
            switch (path)
            {
                case "/rkeeper":
                    return isPost ? Receipt(RKeeperReceiptHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/rkeeper/confirm":
                    return isPost ? Receipt(RKeeperReceiptHandler.ExecuteConfirm(request)) : RouteResult.MethodNotAllowed();
                case "/rkeeper/params":
                    return isPost ? Result(RKeeperParamsHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/iiko":
                    return isPost ? Receipt(IikoReceiptHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/extrainfo":
                    return isPost ? Result(ExtraInfoHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/rahmatqr":
                    return isPost ? Result(RahmatQRHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/orderfiscalinfo":
                    return isPost ? Result(OrderFiscalInfoHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/labelproducts":
                    return isGet ? Result(LabelProductHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/item/validate":
                    return isPost ? Ok(ItemValidatePostHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/marking/mxik":
                    return isPost ? Ok(MarkingMXIKPostHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/marking/mxik/dbl":
                    return isPost ? Ok(MarkingMXIKPostHandler.Execute(request, true)) : RouteResult.MethodNotAllowed();
                case "/marking/insert":
                    return isPost ? Ok(MarkingInsertPostHandler.Execute(request)) : RouteResult.MethodNotAllowed();
                case "/mxik":
                    return isPost ? Ok(StatusPostHelper.Execute(request)) : RouteResult.MethodNotAllowed();
            }

            // Any deeper /mxik/... path is a GET status lookup.
            if (path.StartsWith("/mxik/"))
                return isGet ? Ok(StatusGetHelper.Execute(request)) : RouteResult.MethodNotAllowed();

            // JSON-RPC кассы и /info
            return Receipt(await RequestHandler.ExecuteAsync(request).ConfigureAwait(false));
        }

        /// <summary>
        /// These adapters turn each handler's tuple into a RouteResult. Ok serves handlers without
        /// a status code and Result serves those with one. Receipt also keeps the Multibank receipt
        /// for HandleAsync.
        /// </summary>
        private static RouteResult Ok((string content, string contentType) reply) =>
            RouteResult.Ok(reply.content, reply.contentType);

        private static RouteResult Result((string content, string contentType, int statusCode) reply) =>
            new RouteResult(reply.content, reply.contentType, reply.statusCode);

        private static RouteResult Receipt((string content, MultibankApiService.MultibankReceipt receipt, string contentType, int statusCode) reply) =>
            new RouteResult(reply.content, reply.contentType, reply.statusCode) { MultibankReceipt = reply.receipt };
    }
}
