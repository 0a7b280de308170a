/*
 * Shows the Multibank cashbox status kept in application settings and lets the user re-check it
 * from the server. The constructor copies the stored values into the window's text boxes. The
 * button handler refreshes VAT info and temporarily clears TradepointId. It then asks whether the
 * cashbox is blocked, saves the answer, and loads contragents when the cashbox is active. Finally
 * it restores TradepointId and redraws the fields. All state is shared through
 * Properties.AppSettings.Default and persisted with Save.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using NorbeRex.Helpers;
using NorbeRex.Services;
using Newtonsoft.Json;

namespace NorbeRex
{
    public partial class MultibankInfoWindow : Window
    {
        public MultibankInfoWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the text boxes it fills are created there.
            LoadInfo();
        }

        private void LoadInfo()
        {
            txtServerType.Text = Properties.AppSettings.Default.MultibankServerType ?? "";
            txtCashboxState.Text = Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Заблокирован" : "Активный";
            txtBillingInfo.Text = Properties.AppSettings.Default.MultibankCashboxBillingInfo ?? "";
            txtLastSuccessStatus.Text = !string.IsNullOrEmpty(Properties.AppSettings.Default.MultibankLastSuccessStatusDateTime)
                ? Properties.AppSettings.Default.MultibankLastSuccessStatusDateTime
                : "Не проверен";

            try
            {
                // The contragent is stored as a JSON string; malformed JSON is caught below and
                // leaves the name blank.
                if (!string.IsNullOrEmpty(Properties.AppSettings.Default.MultibankContragentsInfo))
                {
                    var contragent = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(
                        Properties.AppSettings.Default.MultibankContragentsInfo);
                    // Falls back from name to mailbox_contragent_name, then to empty; a null
                    // deserialization result also gives empty.
                    txtContragentName.Text = contragent?.name ?? contragent?.mailbox_contragent_name ?? "";
                }
            }
            catch
            {
                txtContragentName.Text = "";
            }
        }

        private async void CheckCashboxState_Click(object sender, RoutedEventArgs e)
        {
            checkCashboxStateButton.IsEnabled = false;
            checkCashboxStateButton.Content = "Проверка...";

            // Captured before it is cleared so the finally block can put it back.
            var initialTradepointId = Properties.AppSettings.Default.TradepointId;

            try
            {
                await Task.Delay(500);

                await VatInfoService.RefreshAsync();

                // The calls that follow run with no tradepoint id stored in settings.
                Properties.AppSettings.Default.TradepointId = null;
                Properties.AppSettings.Default.Save();

                var result = await MultibankApiService.IsCashboxBlocked();

                if (result.is_blocked)
                {
                    Logger.Info("The cashbox is blocked");
                }

                Properties.AppSettings.Default.MultibankIsCashboxBlocked = result.is_blocked;
                Properties.AppSettings.Default.MultibankCashboxBillingInfo = result.billing_info;
                if (!result.is_blocked)
                {
                    // Updated only on an unblocked result, so it keeps the last time the cashbox
                    // was found active, in the current culture's general date/time format.
                    Properties.AppSettings.Default.MultibankLastSuccessStatusDateTime = DateTime.Now.ToString("G");
                }
                Properties.AppSettings.Default.Save();

                if (!Properties.AppSettings.Default.MultibankIsCashboxBlocked)
                {
                    await MultibankApiService.GetContragents(null);
                }

                txtCashboxState.Text = Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Заблокирован" : "Активный";
                txtBillingInfo.Text = Properties.AppSettings.Default.MultibankCashboxBillingInfo;
                txtLastSuccessStatus.Text = Properties.AppSettings.Default.MultibankLastSuccessStatusDateTime;
            }
            catch (Exception ex)
            {
                // Errors are only logged; settings already saved before the failure stay, and the
                // labels keep their old text.
                Logger.Error($"MultibankInfoWindow -> checkCashboxState -> Error: {ex}");
            }
            finally
            {
                // Only a non-empty original is restored; if it was empty, the cleared value stays.
                if (!string.IsNullOrEmpty(initialTradepointId))
                {
                    Properties.AppSettings.Default.TradepointId = initialTradepointId;
                    Properties.AppSettings.Default.Save();
                }

                checkCashboxStateButton.IsEnabled = true;
                checkCashboxStateButton.Content = "Проверить статус кассы";
            }

            // Runs after the finally block whether the check succeeded or not, re-reading the
            // contragent name from settings.
            try
            {
                if (!string.IsNullOrEmpty(Properties.AppSettings.Default.MultibankContragentsInfo))
                {
                    var contragent = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(
                        Properties.AppSettings.Default.MultibankContragentsInfo);
                    txtContragentName.Text = contragent?.name ?? contragent?.mailbox_contragent_name ?? "";
                }
            }
            catch
            {
                txtContragentName.Text = "";
            }
        }
    }
}
