/*
 * Main window: shows recent receipts and shifts, reprints them on the receipt printer, and hosts
 * the local HTTP server until the application exits. Loading the window starts the server and a
 * one-shot timer whose job re-arms itself a minute after each run; the application's Exit event
 * stops the server. Push and updater events can arrive from other threads, so their handlers reach
 * the UI through the Dispatcher. A hidden key combination opens port settings and restarts the
 * server.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using NorbeRex.Dbs;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Helpers;
using NorbeRex.Models;
using NorbeRex.MXIKService;
using NorbeRex.Printers;
using NorbeRex.Properties;
using NorbeRex.Services;
using NorbeRex.Windows;

namespace NorbeRex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded and re-armed by RunJobsAsync, so its callbacks never overlap.
        /// </summary>
        private Timer _jobsTimer;

        public ICommand PrintReceiptCommand { get; }
        public ICommand PrintShiftCommand { get; }

        public MainWindow()
        {
            InitializeComponent();
            PrintReceiptCommand = new RelayCommand<FiscalizedOrder>(PrintReceipt);
            PrintShiftCommand = new RelayCommand<ShiftRecord>(PrintShift);
            // Lets XAML bindings reach PrintReceiptCommand and PrintShiftCommand on this window.
            DataContext = this;

            PushService.NewInfoPush += (title, message) => ShowMessage(title, message, MessageBoxImage.Information);
            PushService.NewErrorPush += (title, message) => ShowMessage(title, message, MessageBoxImage.Error);
            UpdaterService.UpdateAvailable += OfferUpdate;
            UpdaterService.OnFirstRunUpdate += OfferUpdate;
            // Closes the listener on exit so its port is released.
            Application.Current.Exit += (s, e) => MyHttpService.Stop();
        }

        public static string GetAppVersion() => UpdaterService.CurrentVersion;

        public static string GetAppName() => Assembly.GetExecutingAssembly().GetName().Name;

        public static string GetAppUrl() => UpdaterService.GetAppUrl;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the server cannot start, the error is logged and shown, but the window still
                // loads.
                MyHttpService.Start();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "MainWindow -> MyHttpService.Start");
                ShowMessage("Ошибка", $"Не удалось запустить сервер на порту {AppSettings.Default.Port}: {ex.Message}", MessageBoxImage.Error);
            }
            // Проверка НДС (раз в день) и фискальные данные заказов для Resident API
            _jobsTimer = new Timer(_ => RunJobsAsync().GetAwaiter().GetResult(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            LoadJournals();
        }

        /// <summary>
        /// Runs on a timer thread, first right after load and then one minute after the previous
        /// run ends, because the finally block re-arms the one-shot timer even after an error.
        /// </summary>
        private async Task RunJobsAsync()
        {
            try
            {
                await VatInfoService.EnsureDailyAsync();
                // Without a restaurant id only the VAT check runs; the order sync is skipped until
                // one is set.
                if (string.IsNullOrEmpty(AppSettings.Default.RestaurantId)) return;

                // Orders the Resident API reports without fiscal data are matched against the
                // local fiscal repository; nothing is sent when none match.
                var orders = await ResidentApiService.GetOrdersWithoutFiscalInfo();
                if (orders == null || orders.Count == 0) return;
                var infos = FiscalRepository.GetFiscalInfo(orders);
                if (infos.Count > 0) await ResidentApiService.SetFiscalInfo(infos);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "MainWindow -> RunJobsAsync");
            }
            finally
            {
                // Re-armed in finally, one minute after this run ends, whatever its outcome.
                _jobsTimer?.Change(TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            }
        }

        private void LoadJournals()
        {
            try
            {
                // Only page 1 is loaded, with up to 100 orders.
                var orders = FiscalDbManager.GetPaginatedOrders(1, 100).Items;
                // Refunds are looked up only for sale orders and attached by order id; a sale
                // without a refund gets null.
                var refunds = FiscalDbManager.GetRefundsByOrderIds(orders.Where(o => !o.IsRefund).Select(o => o.OrderId).ToList());
                foreach (var order in orders.Where(o => !o.IsRefund))
                    order.RefundOrder = refunds.TryGetValue(order.OrderId, out var refund) ? refund : null;
                ReceiptsGrid.ItemsSource = orders;
                ShiftsGrid.ItemsSource = ShiftDbManager.GetShifts();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "MainWindow -> LoadJournals");
            }
        }

        private static void PrintReceipt(FiscalizedOrder order)
        {
            // The stored JSON is parsed again on each print; an empty Json leaves Receipt and
            // ReceiptItems null.
            order.Receipt = string.IsNullOrEmpty(order.Json) ? null : JsonConvert.DeserializeObject<Receipt>(order.Json);
            order.ReceiptItems = order.Receipt?.Items;
            // IsRefund picks the heading: refund copy or sale copy.
            EscPosPrinter.PrintFiscalCheck(order, order.IsRefund ? "QAYTARISH CHEKI NUSHASI" : "SOTUV CHEKI NUSHASI", AppSettings.Default.Printer);
        }

        private static void PrintShift(ShiftRecord shift)
        {
            // A shift with saved Z-report JSON prints the closing report; otherwise an open-shift
            // slip is printed for its terminal.
            if (!string.IsNullOrEmpty(shift.ZReportInfoJson))
                EscPosPrinter.PrintReport(JsonConvert.DeserializeObject<GetZReportInfoResultModel>(shift.ZReportInfoJson), "Smenani yopish", null);
            else
                EscPosPrinter.PrintOpenShift(shift.TerminalId, null);
        }

        private void OfferUpdate(string version)
        {
            // The prompt is queued to the Dispatcher because events may arrive off the UI thread.
            // The update starts only after the user answers Yes.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (MessageBox.Show(this, $"Доступна новая версия {version}. Обновить сейчас?", "Обновление",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    await UpdaterService.ApplyUpdateAndRestartAsync();
                }
            }));
        }

        private void ShowMessage(string title, string message, MessageBoxImage image)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Example status line: "09:15:02 Title: text"; it holds only the latest message.
                tbStatus.Text = $"{DateTime.Now:HH:mm:ss} {title}: {message}";
                MessageBox.Show(this, message, title, MessageBoxButton.OK, image);
            }));
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow().ShowDialog();
        }

        private void MultibankInfo_Click(object sender, RoutedEventArgs e)
        {
            new MultibankInfoWindow { Owner = this }.ShowDialog();
        }

        private void DraftMXIK_Click(object sender, RoutedEventArgs e)
        {
            new DraftMXIKWindow { Owner = this }.Show();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadJournals();
        }

        /// <summary>
        /// Ctrl+Shift+F12 — скрытые настройки (порт сервера); после сохранения сервер перезапускается.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Needs exactly Ctrl+Shift with F12; any extra modifier, such as Alt, does not match.
            if (e.Key != Key.F12 || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;

            if (new HiddenSettingsWindow { Owner = this }.ShowDialog() == true)
            {
                // Stop followed by Start applies the new port, because Start does nothing while a
                // listener exists.
                MyHttpService.Stop();
                MyHttpService.Start();
            }
        }
    }
}
