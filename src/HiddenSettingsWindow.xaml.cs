/*
 * Small dialog that edits two numeric AppSettings values, the port and MXIKActualDay, and saves
 * them when confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeRex.Properties;

namespace NorbeRex;

public partial class HiddenSettingsWindow : Window
{
    public HiddenSettingsWindow()
    {
        InitializeComponent();
        txtPort.Text = AppSettings.Default.Port.ToString();
        txtMXIKActualDay.Text = AppSettings.Default.MXIKActualDay.ToString();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Text that is not a valid integer leaves the old value unchanged, but Save still runs.
        if (int.TryParse(txtPort.Text, out var port))
            AppSettings.Default.Port = port;

        if (int.TryParse(txtMXIKActualDay.Text, out var mxikActualDay))
            AppSettings.Default.MXIKActualDay = mxikActualDay;

        AppSettings.Default.Save();
        // Setting DialogResult closes the window and returns true to a ShowDialog caller.
        DialogResult = true;
    }

    private void Button_Click_1(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
