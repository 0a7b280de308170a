/*
 * Builds a read-only list of draft MXIK entries for display, pairing each entry with a product
 * name taken from the POS system chosen in settings. LoadProducts fills a product-id-to-name
 * dictionary, and LoadItems reads that dictionary, so it must run second. The constructor and the
 * refresh button both call them in that order. The refresh button first awaits an update of the
 * draft data while a loading window is shown, then reloads both.
 */
using NorbeRex.Helpers;
using NorbeRex.iiko.db;
using NorbeRex.Models;
using NorbeRex.MXIK;
using NorbeRex.Properties;
using NorbeRex.rkeeper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace NorbeRex.Windows
{
    public partial class DraftMXIKWindow : Window
    {
        /// <summary>
        /// Keyed by product id as a string, because ids from either POS source are converted with
        /// ToString to match DraftMXIKModel.ProductId.
        /// </summary>
        Dictionary<string, string> products;

        public DraftMXIKWindow()
        {
            InitializeComponent();

            LoadProducts();
            LoadItems();
        }

        public void LoadProducts()
        {
            try
            {
                // "localhost" has no product source, so names stay empty; any value other than
                // "localhost" or "iiko" is treated as r_keeper.
                if (AppSettings.Default.POSSystem == "localhost")
                {
                    products = new Dictionary<string, string>();
                }
                else if (AppSettings.Default.POSSystem == "iiko")
                {
                    using(IIKODataStorage storage = new IIKODataStorage())
                    {
                        var items = storage.GetProductModelList();

                        if (items != null)
                        {
                            // ToDictionary throws on a duplicate id; the catch then logs it and
                            // shows the message, and products keeps whatever it held before.
                            products = items.ToDictionary(k => k.Id.ToString(), v => v.ProductName);
                        }
                    }
                }
                else
                {
                    var items = RkeeperDataManager.GetProductModelList();
                    if (items != null)
                    {
                        products = items.ToDictionary(k => k.Id.ToString(), v => v.ProductName);
                    }
                }

                // Ensures a non-null dictionary after a null result on first load; on a later
                // reload, a null result keeps the previous dictionary.
                if (products == null)
                    products = new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                Logger.Error("DraftMXIKWindow GetFilteredProducts", ex);
                MessageBox.Show(ex.Message);
            }
        }

        public void LoadItems()
        {
            try
            {
                List<DraftMXIKViewModel> result = new List<DraftMXIKViewModel>();

                List<DraftMXIKModel> drafts = RozlivMXIKHelper.GetItems(true);

                if (drafts != null && drafts.Count > 0)
                {
                    foreach(var item in drafts)
                    {
                        string productName = null;
                        // An entry whose id is not found gets a null ProductName and is still
                        // listed.
                        if (products != null && products.ContainsKey(item.ProductId))
                        {
                            productName = products[item.ProductId];
                        }

                        result.Add(new DraftMXIKViewModel
                        {
                            ProductName = productName,
                            ProductId = item.ProductId,
                            MXIKCode = item.MXIKCode,
                            PackageCode = item.PackageCode,
                            Permitted = item.Permitted,
                            Unit = item.Unit,
                            UpdateAt = item.UpdateAt,
                        });
                    }
                }

                this.DataContext = result;

                // Shows the newest UpdateAt among the entries as day.month.year hours:minutes; an
                // empty list clears the text.
                if(result != null && result.Count > 0)
                {
                    DateTime max = result.Max(m => m.UpdateAt);
                    tbUpdateTime.Text = max.ToString("dd.MM.yyyy HH:mm");
                }
                else
                {
                    this.tbUpdateTime.Text = "";
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DraftMXIKWindow GetFilteredProducts", ex);
                MessageBox.Show(ex.Message);
            }
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            LoadingWindow loading = new LoadingWindow();
            loading.Owner = this;
            loading.Show();

            // Update(true) is awaited before reloading, so both lists reflect the refreshed
            // drafts; the loading window closes only after both reloads.
            await new RozlivMXIKHelper().Update(true);
            LoadProducts();
            LoadItems();

            loading.Close();
        }
    }

    public class DraftMXIKViewModel : DraftMXIKModel
    {
        public string ProductName { get; set; }
    }
}
