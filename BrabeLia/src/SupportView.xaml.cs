/*
 * Opens the support site in the browser, passing the stored auth token as a URL-escaped query
 * value, or an empty value when no token is stored.
 */
using System.Windows;
using System.Windows.Controls;
using brabelia.lib;

namespace BrabeLia
{
    public partial class SupportView : UserControl
    {
        public SupportView()
        {
            InitializeComponent();
        }

        private void ButtonMoreSupport_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://support.vendor.example?auth_token=" + System.Uri.EscapeDataString(SettingsData.Instance.AuthToken ?? string.Empty));
            e.Handled = true;
        }
    }
}
