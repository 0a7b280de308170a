using System;
using System.Threading;
using System.Threading.Tasks;
using NorbeRex.Helpers;
using NorbeRex.MXIKService;
using Velopack;
using Velopack.Locators;

namespace NorbeRex.Services;

public static class UpdaterService
{
    private static UpdateManager? _updateManager;
    private static System.Timers.Timer? _timer;

    private static readonly object Lock = new();
    private static UpdateInfo? _pendingUpdate;
    private static bool _isChecking;
    private static string? _updateServerUrl;

    public static event Action<string>? UpdateAvailable;
    public static event Action<string>? OnFirstRunUpdate;

    public static void Init()
    {
        _updateServerUrl = "https://updates.example/fiscal/rkeeper1";

        if (string.IsNullOrWhiteSpace(_updateServerUrl))
        {
            Logger.Warn("UpdaterService: UpdateServerUrl is empty — auto-update disabled");
            return;
        }

        try
        {
            // UpdateManager constructor never throws on its own (it just stores the
            // path), but in a packaged app the per-user dir must always resolve. If
            // this fails, the entire updater subsystem is dead and we want a clear
            // log — but never a user-visible crash for a non-critical feature.
            _updateManager = new UpdateManager(_updateServerUrl);
            Logger.Info($"UpdaterService: initialized, channel={Channel}, url={_updateServerUrl}");

            // Periodic checks — first tick fires after one interval (1 minute),
            // then every interval after. AutoReset=true keeps the cadence.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _timer.Elapsed += async (s, e) => await CheckForUpdatesAsync();
            _timer.AutoReset = true;
            _timer.Start();

            // First-run check 5 seconds after startup so the UI/splash has finished
            // loading and the network stack is warm.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                await CheckForUpdatesAsync(onFirstRun:true);
            });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "UpdaterService.Init");
        }
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    public static string CurrentVersion => GetCurrentVersion();

    public static string Channel
    {
        get
        {
            try { return VelopackLocator.Current.Channel ?? string.Empty; }
            catch { return string.Empty; }
        }
    }

    public static string GetAppUrl => _updateServerUrl;

    public static async Task CheckForUpdatesAsync(bool onFirstRun = false)
    {
        lock (Lock)
        {
            if (_isChecking || _updateManager == null)
                return;

            _isChecking = true;
        }

        try
        {
            var update = await _updateManager.CheckForUpdatesAsync();
            if (update != null)
            {
                var version = update.TargetFullRelease.Version.ToNormalizedString();
                var isMandatory = update.TargetFullRelease.NotesMarkdown?.AsSpan().Contains("[MANDATORY]", StringComparison.OrdinalIgnoreCase) ?? false;
                Logger.Info($"UpdaterService: update available v{version} mandatory={isMandatory} (channel={Channel})");
                lock (Lock) { _pendingUpdate = update; }

                if (isMandatory)
                {
                    Logger.Info("Applying mandatory updates");
                    await TryToUpdateMandatoryVersionInRuntime();
                }
                else
                {
                    if (onFirstRun)
                    {
                        OnFirstRunUpdate?.Invoke(version);
                        return;
                    }
                    UpdateAvailable?.Invoke(version);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "UpdaterService.CheckForUpdatesAsync");
            // Network/server failures are non-critical — just skip this round
            // and try again on the next scheduled check.
        }
        finally
        {
            lock (Lock) { _isChecking = false; }
        }
    }

    private static async Task TryToUpdateMandatoryVersionInRuntime()
    {
        for (int index = 0; index < 10; index++)
        {
            if (MyHttpService.ActiveRequests > 0)
            {
                Logger.Warn($"The mandatory update cannot be applied, MyHttpService handle the requests: {MyHttpService.ActiveRequests}");
                await Task.Delay(1000);
            }
            else
            {
                await ForceUpdateAsync();
            }
        }
    }

    public static async Task ForceUpdateAsync()
    {
        bool ownsFlag;
        lock (Lock)
        {
            if (_updateManager == null)
            {
                Logger.Warn("ForceUpdateAsync: the updateManager is null");
                return;
            }
            // Under CheckForUpdatesAsync the flag is already held; only a flag taken here is cleared below
            ownsFlag = !_isChecking;
            _isChecking = true;
        }

        try
        {
            var update = await _updateManager.CheckForUpdatesAsync();
            if (update != null)
            {
                var version = update.TargetFullRelease.Version.ToNormalizedString();
                Logger.Info($"UpdaterService: update available v{version} (channel={Channel})");
                lock (Lock) { _pendingUpdate = update; }
                await ApplyUpdateAndRestartAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "UpdaterService.CheckForUpdatesAsync");
            // Network/server failures are non-critical — just skip this round
            // and try again on the next scheduled check.
        }
        finally
        {
            if (ownsFlag) lock (Lock) { _isChecking = false; }
        }
    }

    public static async Task ApplyUpdateAndRestartAsync()
    {
        UpdateInfo? pending;
        lock (Lock) { pending = _pendingUpdate; }

        if (_updateManager == null || pending == null)
        {
            Logger.Warn("UpdaterService.ApplyUpdateAndRestartAsync: no pending update");
            return;
        }

        Logger.Info("UpdaterService: downloading update...");
        await _updateManager.DownloadUpdatesAsync(pending);

        Logger.Info("UpdaterService: applying update and restarting");
        _updateManager.ApplyUpdatesAndRestart(pending);
    }

    private static string GetCurrentVersion()
    {
        try
        {
            var installed = VelopackLocator.Current?.CurrentlyInstalledVersion;
            if (installed != null) return installed.ToNormalizedString();
        }
        catch { }
        return System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? string.Empty;
    }
}
