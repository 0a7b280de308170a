/*
 * Sends a persisted queue of receipt payloads to MultibankApiService on a background timer. Each
 * item is deleted once it is accepted; otherwise an attempt is recorded with the error text. Start
 * creates the timer, whose callback blocks on ProcessQueue, and Stop disposes it. The static
 * _isProcessing flag and _lastAuthError timestamp carry over between runs: the flag keeps two
 * passes from walking the queue at once, and the timestamp pauses all sending for ten minutes
 * after an authorization failure.
 */
namespace NorbeRex.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using global::rkeeper.Helpers;
using Helpers;
using NorbeRex.Dbs;
using NorbeRex.Models;
using NorbeRex.Properties;

internal static class MultibankQueueProcessor
{
    /// <summary>
    /// Ticks on thread-pool threads; Stop disposes it and nulls the reference, so a later Start
    /// builds a fresh one.
    /// </summary>
    private static Timer _timer;
    private static bool _isProcessing;
    /// <summary>
    /// DateTime.MinValue means no auth pause is pending; any other value is the local time of the
    /// last auth error.
    /// </summary>
    private static DateTime _lastAuthError = DateTime.MinValue;
    private const int NormalIntervalMs = 60000;
    /// <summary>
    /// 600000 ms is 10 minutes, so with ticks every 60000 ms roughly nine ticks after an auth error
    /// are skipped.
    /// </summary>
    private const int AuthErrorIntervalMs = 600000;

    public static void Start()
    {
        try
        {
            // The first tick comes after 30 seconds, then one every NormalIntervalMs.
            _timer = new Timer(OnTimerCallback, null, 30000, NormalIntervalMs);
            Logger.Info("MultibankQueueProcessor -> Started");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"MultibankQueueProcessor -> Start -> Error");
        }
    }

    public static void Stop()
    {
        try
        {
            _timer?.Dispose();
            _timer = null;
            Logger.Info("MultibankQueueProcessor -> Stopped");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"MultibankQueueProcessor -> Stop -> Error");
        }
    }

    private static void OnTimerCallback(object state)
    {
        // Blocks the timer thread until the whole pass ends; the timer keeps firing on its period,
        // so a pass longer than a minute meets later ticks, which exit at the _isProcessing check.
        ProcessQueue().GetAwaiter().GetResult();
    }

    public static async Task ProcessQueue()
    {
        // A tick that arrives while an earlier pass is still running returns at once without
        // touching the queue.
        if (_isProcessing)
        {
            return;
        }

        _isProcessing = true;
        try
        {
            // Проверяем, не ждём ли мы после ошибки авторизации
            if (_lastAuthError != DateTime.MinValue)
            {
                // Example: an auth error at time t, then a tick at t+9 min gives 9 min < 10, so
                // the tick is skipped and "9.0 min" is logged; a tick at t+10 min or later clears
                // the marker and carries on.
                var timeSinceAuthError = DateTime.Now - _lastAuthError;
                if (timeSinceAuthError.TotalMilliseconds < AuthErrorIntervalMs)
                {
                    Logger.Info($"MultibankQueueProcessor -> Skipping due to recent auth error. Time since: {timeSinceAuthError.TotalMinutes:F1} min");
                    return;
                }
                _lastAuthError = DateTime.MinValue;
            }

            if (!Utils.IsInternetAvailable())
            {
                Logger.Info("MultibankQueueProcessor -> No internet connection, skipping");
                return;
            }

            var pendingItems = MultibankQueueDbManager.GetPendingItems();
            if (pendingItems.Count == 0)
            {
                return;
            }

            Logger.Info($"MultibankQueueProcessor -> Processing {pendingItems.Count} pending items");

            foreach (var item in pendingItems)
            {
                try
                {
                    var receiptJson = item.ReceiptJson;
                    // Whitespace-only payloads are deleted without a send; a null ReceiptJson
                    // makes Trim throw, which the per-item catch records as a failed attempt.
                    if (string.IsNullOrWhiteSpace(receiptJson.Trim()))
                    {
                        MultibankQueueDbManager.Delete(item.Id);
                        continue;
                    }

                    // The result decides the item's fate: delete on success, stop the pass on an
                    // auth error, otherwise record an attempt and go on to the next item.
                    var sendResult = await MultibankApiService.SendOperationsQueueWithResult(receiptJson, item.Method);

                    if (sendResult.Success)
                    {
                        // Успешная отправка - удаляем из очереди
                        MultibankQueueDbManager.Delete(item.Id);
                        Logger.Info($"MultibankQueueProcessor -> Item {item.Id} sent successfully and deleted");
                    }
                    else if (sendResult.IsAuthError)
                    {
                        // Ошибка авторизации - запоминаем время и выходим
                        _lastAuthError = DateTime.Now;
                        // The return below stops the whole pass and leaves the remaining items for
                        // the first run after the pause; finally still clears _isProcessing.
                        MultibankQueueDbManager.UpdateAttempt(item.Id, sendResult.ErrorMessage);
                        Logger.Warn("MultibankQueueProcessor -> Auth error, will retry in 10 minutes");
                        return; // Прерываем обработку, подождём 10 минут
                    }
                    else
                    {
                        // Другая ошибка - обновляем счётчик попыток
                        MultibankQueueDbManager.UpdateAttempt(item.Id, sendResult.ErrorMessage);
                        Logger.Warn($"MultibankQueueProcessor -> Item {item.Id} failed: {sendResult.ErrorMessage}");
                    }
                }
                catch (Exception itemEx)
                {
                    // An exception from the send or the database counts as an attempt, and the
                    // loop continues with the next item.
                    MultibankQueueDbManager.UpdateAttempt(item.Id, itemEx.Message);
                    Logger.Error(itemEx, $"MultibankQueueProcessor -> Error processing item {item.Id}");
                }

                // Задержка между отправками
                Thread.Sleep(500);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"MultibankQueueProcessor -> ProcessQueue -> Error");
        }
        finally
        {
            // Runs on every exit path, early returns included, so the next tick can start a pass.
            _isProcessing = false;
        }
    }
}
