/*
 * Every five seconds, syncs full receipts and then Z reports for each fiscal drive whose value in
 * FiscalDriveStateProcessor.FiscalDrives is at least MinAppletVersion. It opens a
 * FiscalDriveService for each such key. The timer is one-shot and re-armed from the callback's
 * finally, so the next run starts five seconds after the previous one ends and runs do not
 * overlap.
 */
namespace NorbeRex.Services;

using System;
using System.Linq;
using System.Threading;
using FiscalDriveModels;
using Helpers;

internal static class SyncFullReceiptsProcessor
{
    private static Timer _timer;
    private const int IntervalMs = 5000;
    public const int MinAppletVersion = 400;

    public static void Start()
    {
        try
        {
            // With a Timeout.Infinite period the timer fires once, and ScheduleNext re-arms it.
            _timer = new Timer(OnTimerCallback, null, IntervalMs, Timeout.Infinite);
            Logger.Info("SyncFullReceiptsProcessor -> Started");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"SyncFullReceiptsProcessor -> Start -> Error");
        }
    }

    public static void Stop()
    {
        try
        {
            _timer?.Dispose();
            _timer = null;
            Logger.Info("SyncFullReceiptsProcessor -> Stopped");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"SyncFullReceiptsProcessor -> Stop -> Error");
        }
    }

    /// <summary>
    /// Being async void, the callback returns to the timer at its first await; the finally, and
    /// with it the re-arm, runs only after all drives are done.
    /// </summary>
    private static async void OnTimerCallback(object state)
    {
        try
        {
            // Снимок под lock вместо прямой итерации: Dictionary может
            // изменяться другими потоками.
            System.Collections.Generic.Dictionary<string, int> snapshot;
            lock (FiscalDriveStateProcessor.FiscalDrives)
            {
                // Copying under the lock lets the loop below await without holding the lock.
                snapshot = new System.Collections.Generic.Dictionary<string, int>(FiscalDriveStateProcessor.FiscalDrives);
            }
            // Example: a value of 399 is skipped and 400 is synced.
            foreach (var kvp in snapshot.Where(x => x.Value >= MinAppletVersion))
            {
                try
                {
                    using var fiscalDriveService = new FiscalDriveService(kvp.Key);
                    await fiscalDriveService.SyncFullReceipts();
                    await fiscalDriveService.SyncZReports();
                }
                catch (Exception ex)
                {
                    // One drive's failure is logged and the remaining drives still run.
                    Logger.Error(ex, $"SyncFullReceiptsProcessor -> Error for FactoryID={kvp.Key}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"SyncFullReceiptsProcessor -> OnTimerCallback -> Error");
        }
        finally
        {
            ScheduleNext();
        }
    }

    private static void ScheduleNext()
    {
        try
        {
            // After Stop, _timer is null and ?. skips the call; if Stop disposes the timer in
            // between, the ObjectDisposedException is swallowed.
            _timer?.Change(IntervalMs, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
