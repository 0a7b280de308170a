using System.Reflection;
using System.Windows;
using NorbeRex.Services;

namespace NorbeRex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public static string GetAppVersion() => UpdaterService.CurrentVersion;

        public static string GetAppName() => Assembly.GetExecutingAssembly().GetName().Name;

        public static string GetAppUrl() => UpdaterService.GetAppUrl;
    }
}
