/*
 * Starts the cash-register application: Main removes a leftover ClickOnce startup shortcut, hands
 * control to Velopack's install, uninstall, first-run and restart hooks, then starts the updater,
 * registers autostart and runs the WPF application. OnStartup takes a machine-wide named mutex so
 * a second instance only activates the first one and quits. It then loads AppSettings, starts the
 * fiscal drive processor, warns about clock drift, repairs database paths and defaults, creates
 * the databases, and shows either the main window or the POS setup dialog. OnExit stops the
 * background processors before releasing the mutex; the two static mutex fields are the state
 * shared with OnStartup.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using NorbeRex.Dbs;
using Serilog;
using NorbeRex.ClickOnceUninstaller;
using NorbeRex.Helpers;
using NorbeRex.Properties;
using NorbeRex.Services;
using NorbeRex.Windows;
using Velopack;

namespace NorbeRex;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field from OnStartup to OnExit, so the handle stays alive and the name
    /// stays owned for the whole run.
    /// </summary>
    private static Mutex? _mutex;
    /// <summary>
    /// True only when this process created the mutex and got initial ownership; OnExit releases it
    /// only in that case.
    /// </summary>
    private static bool _mutexOwned;

    /// <summary>
    /// Win32 lookup by window title; a null class name matches any window class, and IntPtr.Zero
    /// means no match.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
    private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Custom entry point, so the cleanup and update hooks run before any WPF object exists;
    /// STAThread is required for WPF windows.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Handlers are attached first, so failures inside the update hooks below are logged as
        // well.
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            Logger.Info("ProcessExit event triggered");
        };
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            // ExceptionObject need not be an Exception, so other objects fall back to ToString,
            // and null becomes "unknown".
            var msg = e.ExceptionObject is Exception ex ? ex.ToString() : e.ExceptionObject?.ToString() ?? "unknown";
            Logger.Error("FATAL UnhandledException: " + msg);
        };
        try
        {
            // Удаляем старый ярлык ClickOnce из автозагрузки, если он существует, что бы не дублировалось 
            string oldClickOnceManifest = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "NorbeRex.appref-ms"
            );

            if (File.Exists(oldClickOnceManifest))
            {
                File.Delete(oldClickOnceManifest);
            }

            // When the process was started by the installer or updater, Velopack runs the matching
            // hook here; on a normal launch Run returns and startup continues below.
            VelopackApp.Build()
                .OnRestarted((_) =>
                    {
                        // After an update restart, autostart is registered again.
                        StartupService.AddToStartup(true);
                    }
                )
                .OnBeforeUninstallFastCallback((_) => { StartupService.AddToStartup(false); })
                .OnFirstRun(_ =>
                {
                    // Runs only on the first launch after installation.
                    BundleInstaller.InstallServices();
                })
                .OnAfterInstallFastCallback((_) =>
                {
                    try
                    {
                        // Looks up a ClickOnce installation under the same name and uninstalls it,
                        // so only the Velopack install remains.
                        var clickOnceApp = UninstallInfo.Find("NorbeRex");
                        if (clickOnceApp != null)
                        {
                            var uninstaller = new Uninstaller();
                            uninstaller.Uninstall(clickOnceApp);
                        }

                        StartupService.AddToStartup(true);
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged instead of thrown, so the install hook itself still
                        // completes.
                        Logger.Error(ex, "Ошибка при удалении ClickOnce версии NorbeRex");
                    }

                    Logger.RemoveAll();
                })
                .Run();

            UpdaterService.Init();
            // Autostart is registered on every normal launch, so an entry that was removed comes
            // back.
            StartupService.AddToStartup(true);

            // App is created by hand because of the custom Main; InitializeComponent loads the
            // App.xaml resources, and Run blocks, calling OnStartup, until the application shuts
            // down.
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        catch (Exception ex)
        {
            // Catches failures from the hooks and from startup that escape Run; the message points
            // the user to the log folder.
            Logger.Error(ex, "FATAL: unhandled exception in Main");
            MessageBox.Show($"Критическая ошибка при запуске:\n{ex.Message}\n\nПодробности в логах: {Logger.LogsDirectory}", "Ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // ============================================================
        // 1. ЗАМОК: Защита от запуска второго экземпляра
        // ============================================================
        _mutex = new Mutex(true, "Global\\NorbeRexAppMutex", out _mutexOwned);

        // False means another process already holds the name: bring its window forward and quit
        // before touching settings or databases.
        if (!_mutexOwned)
        {
            ActivateExistingWindow();
            Shutdown();
            return;
        }

        // ============================================================
        // 2. ИНИЦИАЛИЗАЦИЯ: Сначала настройки (AppSettings.Default)
        // ============================================================
        try
        {
            // Settings must load before anything reads AppSettings.Default; if loading fails the
            // app shuts down, because every later step depends on them.
            AppSettings.Load();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Ошибка при загрузки настроек (AppSettings)");
            Shutdown();
            return;
        }

        // ============================================================
        // 3. ФОНОВЫЕ ПРОЦЕССОРЫ: Запуск после загрузки AppSettings
        // ============================================================
        FiscalDriveStateProcessor.Start();

        // Сверка системного времени — только предупреждение, не fail-fast.
        try
        {
            // Example: network time 10:01:30 against local 10:00:00 gives a diff of 90 seconds,
            // which is over the 60-second limit and shows the warning; Abs makes a slow clock and
            // a fast clock count the same.
            var networkTime = NtpTime.GetNetworkTime("time.google.com");
            var localTime = DateTime.Now;
            var diff = Math.Abs((networkTime - localTime).TotalSeconds);
            if (diff > 60)
                MessageBox.Show(
                    $"Время на кассе отличается от серверного на {diff:F0} секунд.\n" +
                    "Исправьте системное время перед продажей.",
                    "Ошибка времени", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Ошибка проверки ntp time.google.com");
            // не падаем — NTP-сервер может быть недоступен по таймауту
        }

        // Every database path must lie under this folder; a stored path that does not start with
        // it is replaced.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // ============================================================
        // 4. БАЗЫ ДАННЫХ: Пути ДО первого обращения к БД
        // ============================================================
        // Валидация: сравниваем с текущим AppData (user-аккаунт может сменить профиль)
        // ============================================================

        // 1. Фискальная БД + привязанные БД (MXIK, Marking, Multibank, Queue)
        if (string.IsNullOrWhiteSpace(AppSettings.Default.LocalFiscalDbPath) || !AppSettings.Default.LocalFiscalDbPath.StartsWith(appData))
        {
            // Only the fiscal path is checked, but all six paths are rewritten together, so the
            // linked databases stay beside it. Example: a path saved under another profile's
            // AppData fails StartsWith and becomes <appData>\NorbeRex\fiscal.db.
            var localFiscalDbPath = Path.Combine(appData, "NorbeRex", "fiscal.db");
            var mxikDbPath = Path.Combine(appData, "NorbeRex", "mxik.db");
            var markingMxikDbPath = Path.Combine(appData, "NorbeRex", "marking_mxik.db");
            var markingDbPath = Path.Combine(appData, "NorbeRex", "marking.db");
            var multibankDbPath = Path.Combine(appData, "NorbeRex", "multibank.db");
            var multibankQueueDbPath = Path.Combine(appData, "NorbeRex", "multibank_queue.db");
            // Creates the NorbeRex folder shared by all the database files; this does nothing if
            // the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(localFiscalDbPath));

            AppSettings.Default.LocalFiscalDbPath = localFiscalDbPath;
            AppSettings.Default.MXIKDbPath = mxikDbPath;
            AppSettings.Default.MarkingMXIKDbPath = markingMxikDbPath;
            AppSettings.Default.MarkingDbPath = markingDbPath;
            AppSettings.Default.MultibankDbPath = multibankDbPath;
            AppSettings.Default.MultibankQueueDbPath = multibankQueueDbPath;
            AppSettings.Default.Save();
        }

        // 2. Draft M-XIK БД
        if (string.IsNullOrWhiteSpace(AppSettings.Default.DraftMXIKDbPath) || !AppSettings.Default.DraftMXIKDbPath.StartsWith(appData))
        {
            var draftMxikDbPath = Path.Combine(appData, "NorbeRex", "draft_mxik.db");
            AppSettings.Default.DraftMXIKDbPath = draftMxikDbPath;
            AppSettings.Default.Save();
        }

        // 3. Продукты БД
        if (string.IsNullOrWhiteSpace(AppSettings.Default.ProductsDbPath) || !AppSettings.Default.ProductsDbPath.StartsWith(appData))
        {
            var productsDbPath = Path.Combine(appData, "NorbeRex", "products.db");
            AppSettings.Default.ProductsDbPath = productsDbPath;
            AppSettings.Default.Save();
        }

        // 4. Сменные БД
        if (string.IsNullOrWhiteSpace(AppSettings.Default.ShiftsDbPath) || !AppSettings.Default.ShiftsDbPath.StartsWith(appData))
        {
            var shiftsDbPath = Path.Combine(appData, "NorbeRex", "shifts.db");
            AppSettings.Default.ShiftsDbPath = shiftsDbPath;
            AppSettings.Default.Save();
        }

        // Defaults are filled in only when the value is empty; a value that is already set is
        // kept.
        if (string.IsNullOrWhiteSpace(AppSettings.Default.RkMarkModiParent))
        {
            AppSettings.Default.RkMarkModiParent = "2011,2111";
            AppSettings.Default.Save();
        }
        
        if (string.IsNullOrWhiteSpace(AppSettings.Default.FiscalSeparator))
        {
            AppSettings.Default.FiscalSeparator = "//";
            AppSettings.Default.Save();
        }

        // 5. Multibank: всегда PROD
        if (AppSettings.Default.MultibankServerType != "prod")
        {
            // Unlike the defaults above, this runs on every start: any other stored server type is
            // overwritten.
            AppSettings.Default.MultibankServerType = "prod";
            AppSettings.Default.Save();
        }

        // ============================================================
        // 6. СОЗДАНИЕ ТАБЛИЦ (если нет)
        // ============================================================
        try
        {
            // The paths must be set before the first database access, so this comes after the path
            // fixes; one failing manager also skips every manager after it, and startup continues
            // anyway.
            DraftMXIKDbManager.CreateDbIfNotExists();
            FiscalDbManager.CreateDbIfNotExists();
            MarkingDbManager.CreateDbIfNotExists();
            MultibankDbManager.CreateDbIfNotExists();
            MultibankQueueDbManager.CreateDbIfNotExists();
            ProductsDbManager.CreateDbIfNotExists();
            ShiftDbManager.CreateDbIfNotExists();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Ошибка при запуске приложения DbManagers CreateDbIfNotExists");
        }

        // ============================================================
        // 7. ЗАПУСК UI
        // ============================================================
        Current.MainWindow = new MainWindow();

        // Окно выбора POS-системы открывается, только если POSSystem
        // ещё не настроен.
        var posConfigured = !string.IsNullOrEmpty(AppSettings.Default.POSSystem)
                            && (AppSettings.Default.POSSystem == "iiko"
                                || AppSettings.Default.POSSystem == "r_keeper"
                                || AppSettings.Default.POSSystem == "localhost");
        // POSSystem counts as configured only when it holds one of the three recognised values;
        // any other value reopens the setup dialog.
        if (posConfigured)
        {
            ShowMainForm();
        }
        else
        {
            var posSettingsWindow = new POSSystemSettingsWindow();
            // ShowDialog blocks until the dialog closes; only a true result opens the main window,
            // while false or null shuts down.
            var result = posSettingsWindow.ShowDialog();

            if (result == true)
                ShowMainForm();
            else
                Shutdown();
        }
        // These start after the window decision, unlike FiscalDriveStateProcessor, which started
        // right after the settings loaded.
        MultibankQueueProcessor.Start();
        SyncFullReceiptsProcessor.Start();
        base.OnStartup(e);
    }

    private void ShowMainForm()
    {
        // MainWindow is created in OnStartup before the POS check, so it exists in both branches
        // that call this.
        Current.MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 1. Сначала останавливаем фоновые процессоры, чтобы они не пытались 
        // обратиться к БД или сети во время закрытия приложения.
        try
        {
            // Stops the processors started in OnStartup and the updater started in Main; if one
            // Stop throws, the rest are skipped, but the mutex below is still released.
            MultibankQueueProcessor.Stop();
            SyncFullReceiptsProcessor.Stop();
            FiscalDriveStateProcessor.Stop();
            UpdaterService.Stop();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Ошибка при остановке фоновых процессоров");
        }

        // 2. Освобожение Mutex происходит только ОДИН раз, в отдельном try-catch.
        try
        {
            // Release only when ownership was granted; ReleaseMutex throws ApplicationException
            // when the calling thread does not own the mutex.
            if (_mutexOwned && _mutex != null)
            {
                _mutex.ReleaseMutex();
            }
        }
        catch (ApplicationException appEx)
        {
            Logger.Error(appEx, "Mutex не принадлежит текущему потоку");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Ошибка ReleaseMutex");
        }
        finally
        {
            // Reset after disposal so the fields no longer claim a mutex that is owned.
            _mutex?.Dispose();
            _mutex = null;
            _mutexOwned = false;
        }

        base.OnExit(e);
    }

    private void ActivateExistingWindow()
    {
        try
        {
            var windowTitle = "MK fiscal";
            // Finds the running instance by the exact title of its main window, so activation only
            // works while that window carries this title.
            var hWnd = FindWindow(null, windowTitle);

            if (hWnd != IntPtr.Zero)
            {
                // The return value is ignored; Windows may refuse the foreground change, and this
                // instance exits either way.
                SetForegroundWindow(hWnd);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Ошибка ActivateExistingWindow");
        }
    }
}
