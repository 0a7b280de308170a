using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using NorbeRex.FiscalDriveModels;

namespace NorbeRex.MXIKService
{
    /// <summary>
    /// Локальный HTTP-сервер, к которому обращаются кассовые системы.
    /// </summary>
    public static class MyHttpService
    {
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
    }
}
