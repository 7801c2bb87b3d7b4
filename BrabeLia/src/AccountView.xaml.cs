using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using brabelia.lib;
using System.Net;
using EasyHttp.Http;
using brabelia.lib.Client;
using System.Diagnostics;

namespace BrabeLia
{
    /// <summary>
    ///  Partial Class for BrabeLia.AccountView.
    /// Edits account settings from a web page opened with server API Key.
    /// </summary>
    public partial class AccountView : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Loads the account first, then hides the server-side blocking controls for non-premium
        /// users and copies the stored settings into the check boxes.
        /// </summary>
        public AccountView()
        {
            InitializeComponent();
            //Load account data from the server via Web Api and also initialize SettingsData.
            LoadAccount();
            // The premium check runs after LoadAccount, so it reads whatever Account.Instance
            // holds at that point.
            if (!Account.Instance.PremiumMember)
            {
                EnableBlocking.Visibility = System.Windows.Visibility.Hidden;
                Block.Visibility = System.Windows.Visibility.Hidden;
                textBlock2.Visibility = System.Windows.Visibility.Hidden;
            }
            // Settings are refreshed before the check boxes read them, so the boxes show the
            // refreshed values.
            SettingsData.Instance.UpdateSettings();
            checkBoxBlocking.IsChecked = SettingsData.Instance.BlockingEnabled;
            EnableBlocking.IsChecked = SettingsData.Instance.BlockingEnabled;
            checkBox1.IsChecked = SettingsData.Instance.DebugFlag1Enabled;
            checkBox2.IsChecked = SettingsData.Instance.DebugFlag2Enabled;
            checkBox3.IsChecked = SettingsData.Instance.DebugFlag3Enabled;
           

            //Check if users getting started checklist is incomplete, and if so, show notice.
            SettingsData.Instance.GettingStartedCheck();
            // When GettingStarted is true after the check, the getting-started notice and its
            // controls stay hidden.
            if (SettingsData.Instance.GettingStarted)
            {
                gettingstartedimage.Visibility = System.Windows.Visibility.Hidden;
                complete.Visibility = System.Windows.Visibility.Hidden;
                lastCompleted.Visibility = System.Windows.Visibility.Hidden;
                Progress.Visibility = System.Windows.Visibility.Hidden;
                textBlock3.Visibility = System.Windows.Visibility.Hidden;
            }

        }

        //Open a URL with the API key for user to edit account parameters
        private void ButtonEditAccount_Click(object sender, RoutedEventArgs e)
        {
            ApiController apic = new ApiController();
            string url = apic.GetEditAccountUrlString();
            Process.Start(url);
            e.Handled = true;
        }
        private void CheckBox1_clicked(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value would throw if the box were ever in the indeterminate state; these
            // boxes are two-state, so the value is always true or false.
            SettingsData.Instance.DebugFlag1Enabled = checkBox1.IsChecked.Value;
        }
        private void CheckBox2_clicked(object sender, RoutedEventArgs e)
        {
            SettingsData.Instance.DebugFlag2Enabled = checkBox2.IsChecked.Value;
        }
        private void CheckBox3_clicked(object sender, RoutedEventArgs e)
        {
            SettingsData.Instance.DebugFlag3Enabled = checkBox3.IsChecked.Value;
        }

        /// <summary>
        /// Update BlockerMode settings in SettingsData 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBoxBlocking_Clicked(object sender, RoutedEventArgs e)
        {
            SettingsData.Instance.BlockingEnabled = checkBoxBlocking.IsChecked.Value;

        }

        /// <summary>
        /// Customized method for displaying account info.
        /// </summary>
        private void LoadAccount()
        {
            // Fields stay blank until the settings are validated; no server call is made before
            // that.
            if(SettingsData.Instance.IsValidated)
            {
                ApiController ac = new ApiController();
                Account act = ac.GetAccountSettings();
                // A null account leaves the name and e-mail boxes unchanged.
                if (null == act) { //For safety, although Account class should be initialized by the ApiController
                    return;
                }
                // A missing first or last name still leaves the separating space, as in " Smith".
                textBoxName.Text = act.FName + " " + act.LName;
                textBoxEmail.Text = act.Email;
            }  
        }

        //Update from API Key settings setup on the server EmailMain account setup page
        private void SyncAccountSettings_Click(object sender, RoutedEventArgs e)
        {
           // The lists and databases are synced before the monitor is reset, so the reset cache
           // reloads the new data.
           SettingsData.Instance.UpdateSettings();
           EnableBlocking.IsChecked = SettingsData.Instance.BlockingEnabled;
           BlacklistManager.Instance.Synchronize(true);
           WhitelistManager.Instance.Synchronize(true);
           DatabaseManager.DatabaseChangeBitMask changemask = DatabaseManager.Instance.Synchronize();
           // The content checker is reset only when the returned mask has the content-checker bit
           // set; the cache is reset on every sync.
           if ((changemask & DatabaseManager.DatabaseChangeBitMask.CONTENTCHECKER_DATABASE_CHANGE) != 0)
           {
               ServiceController.ResetMonitorContentChecker();
           }
           ServiceController.ResetMonitorCache();
            
            MessageBox.Show("Sync is now complete");
            
        }

        private void EnableBlocking_Click(object sender, RoutedEventArgs e)
        {
            // The setting is changed locally before the server is asked, so a failed request must
            // undo it.
            if(EnableBlocking.IsChecked == false)
            {
            SettingsData.Instance.BlockingEnabled = false;   
            }
            else
            {
                SettingsData.Instance.BlockingEnabled = true;
            }
            

            try
            {

                var client = new X3ApiClient();

                HttpResponse response = client.UpdateBlocking(SettingsData.Instance.AuthToken, SettingsData.Instance.BlockingEnabled);

                // access the response status code to determine if the request was successful; the
                // client class returns null when no answer came, which fails like a refusal
                if (null != response && (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created))
                {
                    if (SettingsData.Instance.BlockingEnabled == false)
                    {
                        MessageBox.Show("Blocking Successfully Disabled");
                    }
                    else
                    {
                        MessageBox.Show("Blocking Successfully Enabled");
                    }
                }
                else
                {
                    // No answer, or any status other than OK or Created, flips the setting back to
                    // its previous value and updates the box to match.
                    if (SettingsData.Instance.BlockingEnabled == false)
                    {
                        SettingsData.Instance.BlockingEnabled = true;
                        EnableBlocking.IsChecked = SettingsData.Instance.BlockingEnabled;
                    }
                    else if (SettingsData.Instance.BlockingEnabled == true)
                    {
                        SettingsData.Instance.BlockingEnabled = false;
                        EnableBlocking.IsChecked = SettingsData.Instance.BlockingEnabled;
                    }
                    MessageBox.Show("Request Failed-Please try again later");
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and, like a refusal, flips the setting back.
                Diagnostic.Debug(string.Format("[X3ApiClient] Error Posting request: {0}", ex.Message));
                SettingsData.Instance.BlockingEnabled = !SettingsData.Instance.BlockingEnabled;
                EnableBlocking.IsChecked = SettingsData.Instance.BlockingEnabled;
                MessageBox.Show("Request Failed-Please try again later");

            }           
      
     }

        private void complete_Click(object sender, RoutedEventArgs e)
        {
            ApiController apic = new ApiController();
            Process.Start(apic.GetGettingStartedUrlString());
            e.Handled = true;
        }

 


    }
}
