/*
 * Fills an About panel with the version held in SettingsData, opens the license window modally and
 * an external page in the browser, and offers GetFileInfo to read a file's version resource,
 * giving null when that fails.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using brabelia.lib;

namespace BrabeLia
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            this.InitializeComponent();
            fileversion.Content = SettingsData.Instance.Version;
        }

        private void ButtonLicenseAgreement_Click(object sender, RoutedEventArgs e)
        {
            EulaView eulaView = new EulaView();
            // ShowDialog blocks until the license window closes, so the click is marked handled
            // only afterwards.
            eulaView.ShowDialog();

            e.Handled = true;
        }

        public string GetFileInfo()
        {
            string fvstring = null;
            try
            {
                System.Diagnostics.FileVersionInfo fversion =
                System.Diagnostics.FileVersionInfo.GetVersionInfo(SettingsData.Instance.ExeFileVersion);
                // FileVersion is null for a file without version information; ToString then
                // throws, and the catch below turns that into a null result.
                fvstring = fversion.FileVersion.ToString();
                return fvstring;
            }
            catch (Exception e)
            {
                Diagnostic.Debug(string.Format("cannot read file version: {0}", e.Message));
            }
            return fvstring;
        }

        private void ButtonMoreAbout_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://vendor.example/why-brabelia");
            e.Handled = true;
        }
    }
}
