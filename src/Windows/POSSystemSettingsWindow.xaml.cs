/*
 * Runs a setup wizard of up to three steps, shown one at a time by switching their visibility: POS
 * system choice, fiscal details, and r_keeper reference server credentials. Whichever step is
 * visible decides what Next does. Each step saves its inputs to AppSettings before moving on, so
 * closing midway keeps what was already saved. The constructor prefills fields from saved
 * settings, and after the first step a lookup of the merchant's details through the Multibank API
 * may overwrite them. Localhost ends after the first step, iiko after the fiscal step, and
 * r_keeper after the server step.
 */
using NorbeRex.Helpers;
using NorbeRex.Properties;
using NorbeRex.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace NorbeRex.Windows
{
    public partial class POSSystemSettingsWindow : Window
    {
        public POSSystemSettingsWindow()
        {
            InitializeComponent();

            // Only the first step starts visible; Next_Click relies on exactly one step being
            // visible to choose its branch.
            this.posSystemStep.Visibility = Visibility.Visible;
            rkeeperSettingsStep.Visibility = fiscalInfoStep.Visibility = Visibility.Collapsed;

            // Empty saved values are skipped, so the defaults set in the XAML remain.
            if (!string.IsNullOrEmpty(AppSettings.Default.FiscalSN))
            {
                txtFiscalSN.Text = AppSettings.Default.FiscalSN;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.LegalName))
            {
                txtLegalName.Text = AppSettings.Default.LegalName;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.INN))
            {
                txtINN.Text = AppSettings.Default.INN;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.Address))
            {
                txtAddress.Text = AppSettings.Default.Address;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.CashName))
            {
                txtCashName.Text = AppSettings.Default.CashName;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.RkeeperRefServerUrl))
            {
                txtRefServerIpPort.Text = AppSettings.Default.RkeeperRefServerUrl;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.RkeeperRefServerLogin))
            {
                txtRefServerLogin.Text = AppSettings.Default.RkeeperRefServerLogin;
            }

            if (!string.IsNullOrEmpty(AppSettings.Default.RkeeperRefServerPass))
            {
                txtRefServerPass.Text = AppSettings.Default.RkeeperRefServerPass;
            }
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            if(this.posSystemStep.Visibility == Visibility.Visible)
            {
                // If no radio button is checked, the previous POSSystem value is kept and saved
                // unchanged.
                if (rb_rkeeper.IsChecked == true)
                {
                    AppSettings.Default.POSSystem = "r_keeper";
                }
                else if (rb_iiko.IsChecked == true)
                {
                    AppSettings.Default.POSSystem = "iiko";
                }
                else if (rb_localhost.IsChecked == true)
                {
                    AppSettings.Default.POSSystem = "localhost";
                }

                AppSettings.Default.Save();

                try
                {
                    // Runs for every POS choice, including localhost. On success, the fetched
                    // details are written to settings and then to the fields. Any exception is
                    // swallowed, so a failed lookup leaves the prefilled fields for manual entry.
                    var response = await MultibankApiService.GetContragents(null);
                    if (response.is_success == true)
                    {
                        AppSettings.Default.LegalName = response.name;
                        AppSettings.Default.INN = response.tin_or_pinfl;
                        AppSettings.Default.Address = response.tradepoint_address;
                        AppSettings.Default.CashName = response.tradepoint_name;
                        AppSettings.Default.FiscalSN = response.module_name;
                        AppSettings.Default.Save();
                        txtLegalName.Text = response.name;
                        txtINN.Text = response.tin_or_pinfl;
                        txtAddress.Text = response.tradepoint_address;
                        txtCashName.Text = response.tradepoint_name;
                        txtFiscalSN.Text = response.module_name;
                    }
                }
                catch (Exception)
                {
                }

                // Localhost needs no fiscal or server settings, so the dialog closes here with a
                // success result.
                if(rb_localhost.IsChecked == true)
                {
                    DialogResult = true;
                    return;
                }
                else
                {
                    this.posSystemStep.Visibility= Visibility.Collapsed;
                    this.fiscalInfoStep.Visibility = Visibility.Visible;

                    return;
                }
            }
            else if(fiscalInfoStep.Visibility == Visibility.Visible)
            {
                AppSettings.Default.LegalName = txtLegalName.Text;
                AppSettings.Default.INN = txtINN.Text;
                AppSettings.Default.CashName = txtCashName.Text;
                AppSettings.Default.FiscalSN = txtFiscalSN.Text;
                AppSettings.Default.Address = txtAddress.Text;
                AppSettings.Default.Save();


                // For iiko, control falls through to the final DialogResult and the wizard
                // finishes.
                if (AppSettings.Default.POSSystem == "r_keeper")
                {
                    this.fiscalInfoStep.Visibility = Visibility.Collapsed;
                    this.rkeeperSettingsStep.Visibility = Visibility.Visible;
                    return;
                }
            }
            else if(rkeeperSettingsStep.Visibility == Visibility.Visible)
            {
                // These values are trimmed, unlike the fiscal fields, so spaces around the address
                // or credentials are not stored.
                AppSettings.Default.RkeeperRefServerUrl = txtRefServerIpPort.Text.Trim();
                AppSettings.Default.RkeeperRefServerLogin = txtRefServerLogin.Text.Trim();
                AppSettings.Default.RkeeperRefServerPass = txtRefServerPass.Text.Trim();
                AppSettings.Default.Save();
            }

            // Reached after the last step of the iiko or r_keeper path; setting DialogResult
            // closes the window.
            DialogResult = true;
        }
    }
}
