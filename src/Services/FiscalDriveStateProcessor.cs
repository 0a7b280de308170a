/*
 * Polls for connected fiscal drives about every five seconds and keeps FiscalDrives as a map from
 * factory id to applet version number. Each refresh copies the map, asks both local services for
 * their drive lists outside the lock, then replaces the map's contents under the lock. The timer
 * is one-shot and re-armed after each refresh, so refreshes never overlap.
 */
namespace NorbeRex.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FiscalDriveModels;
using Helpers;

/// <summary>
/// Находит подключённые фискальные модули: FactoryID -> версия апплета ("0300" -> 300).
/// Модули 0300 берутся из FiscalDriveAPI (JSON-RPC), модули 0400 и выше — из FiscalDriveService (REST).
/// </summary>
internal static class FiscalDriveStateProcessor
{
    private static Timer _timer;
    /// <summary>
    /// Counted from the end of one refresh to the start of the next.
    /// </summary>
    private const int IntervalMs = 5000;

    /// <summary>
    /// Изменяется только под lock (FiscalDrives)
    /// </summary>
    public static readonly Dictionary<string, int> FiscalDrives = new Dictionary<string, int>();

    public static void Start()
    {
        try
        {
            // The first refresh runs at once; there is no period, because the callback re-arms the
            // timer.
            _timer = new Timer(OnTimerCallback, null, 0, Timeout.Infinite);
            Logger.Info("FiscalDriveStateProcessor -> Started");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"FiscalDriveStateProcessor -> Start -> Error");
        }
    }

    public static void Stop()
    {
        try
        {
            _timer?.Dispose();
            _timer = null;
            Logger.Info("FiscalDriveStateProcessor -> Stopped");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"FiscalDriveStateProcessor -> Stop -> Error");
        }
    }

    /// <summary>
    /// This method is async void, so every exception must be caught here. The finally block re-arms
    /// the timer even after a failure.
    /// </summary>
    private static async void OnTimerCallback(object state)
    {
        try
        {
            await Refresh();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"FiscalDriveStateProcessor -> OnTimerCallback -> Error");
        }
        finally
        {
            try
            {
                // Stop may dispose the timer while a refresh runs; the resulting
                // ObjectDisposedException quietly ends polling.
                _timer?.Change(IntervalMs, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private static async Task Refresh()
    {
        Dictionary<string, int> known;
        lock (FiscalDrives)
        {
            // The snapshot lets the awaited calls below run without holding the lock.
            known = new Dictionary<string, int>(FiscalDrives);
        }

        var found = new Dictionary<string, int>();
        var listResult = await new FiscalDriveAPI().ListFiscalDrives();
        foreach (var factoryId in listResult.Result?.FactoryID ?? new string[0])
        {
            // Версия апплета не меняется: GetInfo только для новых модулей
            if (known.TryGetValue(factoryId, out var version))
            {
                found[factoryId] = version;
                continue;
            }
            var info = await new FiscalDriveAPI(factoryId).GetInfo();
            // A drive whose GetInfo fails is left out and asked again on the next tick.
            if (info.Result != null)
                found[factoryId] = ParseVersion(info.Result.AppletVersion);
        }

        using (var service = new FiscalDriveService())
        {
            var drives = await service.ListFiscalDrives();
            // A drive that appears in both lists takes the REST service's version.
            foreach (var drive in drives.Result ?? new List<FiscalDriveService.FiscalDrive>())
                found[drive.FactoryID] = ParseVersion(drive.AppletVersion);
        }

        lock (FiscalDrives)
        {
            // Drives not found this time are removed, then the found ones are added or updated,
            // all in one lock so readers never see a half-updated map.
            foreach (var factoryId in FiscalDrives.Keys.Where(k => !found.ContainsKey(k)).ToList())
                FiscalDrives.Remove(factoryId);
            foreach (var kvp in found)
                FiscalDrives[kvp.Key] = kvp.Value;
        }

        // Both sides are sorted by key because dictionary order is not defined; the log line
        // appears only when ids or versions changed.
        if (!found.OrderBy(x => x.Key).SequenceEqual(known.OrderBy(x => x.Key)))
            Logger.Info("FiscalDriveStateProcessor -> FiscalDrives: " + string.Join(", ", found.Select(x => x.Key + "=" + x.Value)));
    }

    private static int ParseVersion(string appletVersion)
    {
        // "0300" gives 300; null or non-numeric text gives 0.
        return int.TryParse(appletVersion, out var version) ? version : 0;
    }
}
