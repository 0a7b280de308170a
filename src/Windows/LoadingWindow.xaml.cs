/*
 * Window with no logic beyond loading its XAML layout, shown during long refreshes.
 */
using System.Windows;

namespace NorbeRex.Windows
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
