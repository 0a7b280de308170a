/*
 * Settings dialog that copies values from AppSettings.Default into its controls when constructed
 * and writes them back only when the save button is pressed. Language, printer, paper width and
 * fiscal drive lists are filled by loader methods that also restore the saved choice. The fiscal
 * drive list comes from an asynchronous FiscalDrive request that the constructor does not wait
 * for, so it can fill in after the window is shown. On save, a change of fiscal factory id or
 * server type triggers the MyHttpService update calls after the settings are persisted.
 */
using NorbeRex.FiscalDriveModels;
using NorbeRex.Helpers;
using NorbeRex.MXIKService;
using NorbeRex.Properties;
using System;
using System.Collections.Specialized;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace NorbeRex
{
    /// <summary>
    /// Логика взаимодействия для SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            txtLegalName.Text = AppSettings.Default.LegalName; 
            txtINN.Text = AppSettings.Default.INN;
            txtCashName.Text = AppSettings.Default.CashName;
            txtFiscalSN.Text = AppSettings.Default.FiscalSN;
            txtAddress.Text = AppSettings.Default.Address;
            txtRestaurantId.Text = AppSettings.Default.RestaurantId;
            txtFiscalDbPath.Text = AppSettings.Default.FiscalDbPath;
            txtFiscalUrl.Text = AppSettings.Default.FiscalDriveApiUrl;
            txtFiscalServiceUrl.Text = AppSettings.Default.FiscalDriveServiceBaseUrl;
            // The reference server fields are set only when a value is saved, so an empty setting
            // leaves the control's initial text in place.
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
            // Any POS value other than "r_keeper", including an empty one, hides the r_keeper
            // panel.
            if (AppSettings.Default.POSSystem != "r_keeper")
            {
                rkeeperSettings.Visibility = Visibility.Collapsed;
            }
            // Only "prod" maps to index 1. Any other value, including empty, shows index 0, which
            // Button_Click saves back as "dev".
            ServerTypeBox.SelectedIndex = AppSettings.Default.MultibankServerType == "prod" ? 1 : 0;
            LoadLang();
            LoadPrinters();
            LoadPaperWidth();
            // This must run after LoadPrinters because it reads the printer selection. It uses the
            // same test as cmbPrinter_SelectionChanged.
            cmbPaperWidth.IsEnabled = cmbPrinter.SelectedItem?.ToString() != "(не печатать)";
            chkBatchMarkingValidation.IsChecked = AppSettings.Default.BatchMarkingValidation;
            // LoadFiscalDrives is async void, so the constructor returns before the drive list
            // arrives.
            LoadFiscalDrives();
        }
        /// <summary>
        /// Выбор языка из сохранённых настроек
        /// </summary>
        private void LoadLang()
        {
            string saved = AppSettings.Default.Lang;

            // The foreach cast assumes every cmbLang item is a ComboBoxItem. Any other item type
            // would throw InvalidCastException.
            foreach (ComboBoxItem item in cmbLang.Items)
            {
                if (item.Tag?.ToString() == saved)
                {
                    cmbLang.SelectedItem = item;
                    return;
                }
            }

            cmbLang.SelectedIndex = 0; // ru по умолчанию
        }
        #region Загрузка доступных принтеров
        /// <summary>
        /// Заполняет принтеры из доступных в системе и выбирает сохранённый
        /// </summary>
        private void LoadPrinters()
        {
            cmbPrinter.Items.Clear();
            // The placeholder always sits at index 0, so index 0 means "do not print" and is the
            // fallback selection.
            cmbPrinter.Items.Add("(не печатать)");

            foreach (var printer in GetInstalledPrinters())
            {
                cmbPrinter.Items.Add(printer);
            }

            string saved = AppSettings.Default.Printer;

            // A saved printer that is no longer installed falls back to the placeholder rather
            // than leaving the selection empty.
            if (!string.IsNullOrEmpty(saved) && saved != "(не печатать)")
            {
                int index = cmbPrinter.Items.IndexOf(saved);

                if (index >= 0)
                {
                    cmbPrinter.SelectedIndex = index;
                    return;
                }

                cmbPrinter.SelectedIndex = 0;
                return;
            }

            cmbPrinter.SelectedIndex = 0;
        }
        /// <summary>Возвращает список установленных принтеров из диспетчера печати</summary>
        private static PrinterSettings.StringCollection GetInstalledPrinters()
        {
            try
            {
                return PrinterSettings.InstalledPrinters;
            }
            catch (Exception ex)
            {
                NorbeRex.Helpers.Logger.Error(ex.Message, ex);
                // Returning an empty collection lets the window still open, listing only the
                // placeholder.
                return new PrinterSettings.StringCollection(Array.Empty<string>());
            }
        }

        /// <summary>Активирует выбор ширины бумаги только если выбран реальный принтер</summary>
        private void cmbPrinter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbPaperWidth.IsEnabled = cmbPrinter.SelectedItem?.ToString() != "(не печатать)";
        }
        #endregion

        private void LoadPaperWidth()
        {
            int saved = AppSettings.Default.PaperWidth;
            // A PaperWidth of 0 is treated as unset and replaced by 48 before it is matched
            // against the item tags.
            if (saved == 0)
            {
                saved = 48;
            }
            foreach (ComboBoxItem item in cmbPaperWidth.Items)
            {
                // Items whose Tag is missing or not an integer are skipped.
                if (item.Tag != null && int.TryParse(item.Tag.ToString(), out int v) && v == saved)
                {
                    cmbPaperWidth.SelectedItem = item;
                    break;
                }
            }
            if (cmbPaperWidth.SelectedItem == null)
            {
                cmbPaperWidth.SelectedIndex = 0;
            }
        }
        
        /// <summary>
        /// Сохранение настроек и закрытие
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AppSettings.Default.LegalName = txtLegalName.Text;
            AppSettings.Default.INN = txtINN.Text;
            AppSettings.Default.CashName = txtCashName.Text;
            AppSettings.Default.FiscalSN = txtFiscalSN.Text;
            AppSettings.Default.Address = txtAddress.Text;
            AppSettings.Default.RestaurantId = txtRestaurantId.Text;
            AppSettings.Default.FiscalDbPath = txtFiscalDbPath.Text;
            AppSettings.Default.FiscalDriveApiUrl = txtFiscalUrl.Text;
            AppSettings.Default.FiscalDriveServiceBaseUrl = txtFiscalServiceUrl.Text;
            // Only the reference server fields are trimmed; the other text fields are stored as
            // typed.
            AppSettings.Default.RkeeperRefServerUrl = txtRefServerIpPort.Text.Trim();
            AppSettings.Default.RkeeperRefServerLogin = txtRefServerLogin.Text.Trim();
            AppSettings.Default.RkeeperRefServerPass = txtRefServerPass.Text.Trim();
            // If no language item is selected, the stored language stays unchanged.
            if (cmbLang.SelectedItem is ComboBoxItem langItem)
                AppSettings.Default.Lang = langItem.Tag?.ToString() ?? "ru";
            
            // When printing is off, the placeholder text itself is stored, which LoadPrinters
            // recognises and maps back to index 0.
            AppSettings.Default.Printer = cmbPrinter.SelectedItem?.ToString() ?? "";
            // If the selected width has no parseable tag, the previous PaperWidth is kept.
            if (cmbPaperWidth.SelectedItem is ComboBoxItem widthItem && widthItem.Tag != null &&
                int.TryParse(widthItem.Tag.ToString(), out int w))
            {
                AppSettings.Default.PaperWidth = w;
            }

            bool needUpdate = false;
            // With an empty list (load failed or returned nothing), the saved id is kept, so it
            // never counts as a change. With a loaded list but no selection, "" is stored.
            // Example: saved "A", list loaded, Clear pressed: selected is "" and needUpdate
            // becomes true.
            string selected = cmbFiscalDrive.Items.Count > 0 ? cmbFiscalDrive.SelectedItem?.ToString() ?? "" : AppSettings.Default.FiscalFactoryId;
            if (AppSettings.Default.FiscalFactoryId != selected)
            {
                needUpdate = true;
            }
            AppSettings.Default.FiscalFactoryId = selected;
            string serverType = ServerTypeBox.SelectedIndex == 0 ? "dev" : "prod";
            if (AppSettings.Default.MultibankServerType != serverType)
            {
                needUpdate = true;
            }
            AppSettings.Default.MultibankServerType = serverType;
            AppSettings.Default.BatchMarkingValidation = chkBatchMarkingValidation.IsChecked == true;

            // Settings are saved before the update calls so the new values are persisted even if
            // those calls fail.
            AppSettings.Default.Save();
            if (needUpdate)
            {
                MyHttpService.UpdateContractor();
                MyHttpService.UpdateFiscal();
            }
            Close();
        }
        /// <summary>
        /// Cancel: closes without writing anything to AppSettings.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void FiscalDbPath_Button_Click(object sender, RoutedEventArgs e)
        {
            // A WinForms file dialog is used from this WPF window. The filter lists only .db
            // files.
            var openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "База фискальника|*.db;",
            };
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFiscalDbPath.Text = openFileDialog.FileName;
            }
        }

        private void LoadFiscalDrives_Click(object sender, RoutedEventArgs e)
        {
            LoadFiscalDrives();
        }
        private void ClearFiscalDrive_Click(object sender, RoutedEventArgs e)
        {
            // Index -1 leaves no selection, so a later save stores an empty FiscalFactoryId.
            cmbFiscalDrive.SelectedIndex = -1;
        }
        /// <summary>
        /// As async void, its exceptions cannot reach callers, so it catches them itself and
        /// reports them in a message box. It is called by the constructor and by the refresh
        /// button.
        /// </summary>
        private async void LoadFiscalDrives()
        {
            try
            {
                FiscalDrive driveService = new FiscalDrive();

                var result = await driveService.ListFiscalDrives();

                // A null Result gives null factories, which skips the refresh below.
                string[] factories = result.Result?.FactoryID;


                // When no factories come back, the existing items are not cleared, so a refresh
                // that returns nothing keeps the previous list.
                if (factories != null && factories.Length > 0)
                {
                    cmbFiscalDrive.Items.Clear();

                    foreach (var factory in factories)
                    {
                        cmbFiscalDrive.Items.Add(factory);
                    }

                    string saved = AppSettings.Default.FiscalFactoryId;

                    if (!string.IsNullOrEmpty(saved))
                    {
                        // If the saved id is absent from the new list, nothing is selected. Saving
                        // then stores "" and triggers the update calls.
                        int index = cmbFiscalDrive.Items.IndexOf(saved);
                        if (index >= 0)
                        {
                            cmbFiscalDrive.SelectedIndex = index;
                        }
                    }
                   
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                        "Ошибка загрузки фискальников: " + ex.Message,
                        "Ошибка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
            }
        }
    }
}
