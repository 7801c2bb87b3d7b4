using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using brabelia.lib;
using brabelia.lib.Client;

namespace BrabeLia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bubbles from the raising element; the handler added in the constructor rebuilds the view
        /// on logout.
        /// </summary>
        public static readonly RoutedEvent LoggedOutEvent = EventManager.RegisterRoutedEvent(
            "LoggedOut", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindow));

        public enum ToolbarButton
        {
            Account = 0,
            Support = 1,
            About = 2,
            Logout = 3,
        }

        public MainWindow()
        {
            InitializeComponent();
            // The tray icon is made only for a loaded window, and a signed-in user's window is
            // never shown.
            MyNotifyIcon.ForceCreate(false);
            // LoggedIn comes from the LoginView hosted in contentControl1 and bubbles up to this
            // window, so no reference to the view is needed.
            AddHandler(LoginView.LoggedInEvent, new RoutedEventHandler(ProcessLoggedInEvent));
            AddHandler(LoggedOutEvent, new RoutedEventHandler(ProcessLoggedOutEvent));

            // For a validated user this already starts the sync, heartbeat and settings timers,
            // even if the window is never shown.
            InitializeView();

            //Hide the tray icon when the application exits.
            System.Windows.Application.Current.Exit += Current_Exit;
        }

        //How often to sync with the server
        public static int syncTimeIntervalMin = 3;

        //How often to send a heartbeat to the server
        public static int heartbeatTimeIntervalMin = 3;

        // The running sync, heartbeat and settings timers, stopped each time the view is set up.
        private DispatcherTimer _dataSyncTimer;
        private DispatcherTimer _heartbeatTimer;
        private DispatcherTimer _updateSettingsTimer;

        public event RoutedEventHandler LoggedOut
        {
            add { AddHandler(LoggedOutEvent, value); }
            remove { RemoveHandler(LoggedOutEvent, value); }
        }

        /// <summary>
        /// Triggers logout event.
        /// </summary>
        public void RaiseLoggedOutEvent()
        {
            var e = new RoutedEventArgs(LoggedOutEvent);
            RaiseEvent(e);
        }

        /// <summary>
        /// Called at window closing
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is cancelled so the app keeps running in the tray; the window is only
            // minimised and hidden, and reopened from the tray icon.
            e.Cancel = true;
            this.WindowState = WindowState.Minimized; 

            //Hide it.
            Hide();
        }

        private void DataSyncTimer_Tick(object sender, EventArgs e)
        {
            // Errors are swallowed so a failed sync leaves the timer running and the next tick
            // retries. The blacklist and whitelist sync before the database sync.
            try
            { 
                BlacklistManager.Instance.Synchronize(false);
                WhitelistManager.Instance.Synchronize(false);

                // The result is a bit mask; only BROWSERS_CHANGED is acted on, restarting the
                // monitor so newly added browsers are watched.
                DatabaseManager.DatabaseChangeBitMask result = DatabaseManager.Instance.Synchronize();

                //If new browsers were added we need to restart the service monitor so
                //Make sure we monitor that browser
                if((result & DatabaseManager.DatabaseChangeBitMask.BROWSERS_CHANGED) != 0)
                { 
                    //Reset event watchers by restarting the service
                    ServiceController.ResetMonitorContentChecker();
                }
            }
            catch (Exception)
            {
            }
        }

        #region Event Handlers

        private void ButtonTrayAbout_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt on each open so the shown view matches the current login state.
            InitializeView();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Show();
            WindowState = WindowState.Normal;

            // aggressive focus strategy
            Topmost = true;
            Topmost = false;

            e.Handled = true;
        }

        /// <summary>
        /// The toolbar's buttons carry their ToolbarButton in Tag. Logout clears the stored token
        /// and raises LoggedOut, whose handler shows the login view.
        /// </summary>
        private void ToolbarButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (ToolbarButton)Enum.Parse(typeof(ToolbarButton), (string)((FrameworkElement)sender).Tag);
            if (button == ToolbarButton.Logout)
            {
                SettingsData.Instance.AuthToken = null;
                RaiseLoggedOutEvent();
            }
            else
            {
                SelectToolbarButton(button);
            }

            e.Handled = true;
        }

        private void ButtonTrayManageAccount_Click(object sender, RoutedEventArgs e)
        {
            ApiController api = new ApiController();
            string url = api.GetEditAccountUrlString();
            System.Diagnostics.Process.Start(url);

            e.Handled = true;
        }

        private void ButtonTraySupport_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://support.vendor.example");
            e.Handled = true;
        }

        private void Current_Exit(object sender, ExitEventArgs e)
        {
            if (MyNotifyIcon != null)
            {
                MyNotifyIcon.Visibility = Visibility.Hidden;
                MyNotifyIcon.Dispose();
            }
        }

        private void HeartbeatTimer_Tick(object sender, EventArgs e)
        {
            // Errors are swallowed so one failed send leaves the heartbeat timer running.
            try
            {
                HeartbeatLogger logger = new HeartbeatLogger();
                logger.Log();
            }
            catch (Exception)
            {
            }
        }
        
        private void UpdateSettingsTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                SettingsData.Instance.UpdateSettings();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Private Helper Methods

        private void InitializeView()
        {
            // Running timers are stopped first, so a reopen or a logout leaves none behind. Not
            // validated: the login view is shown and no timers start. Validated: the account view
            // is shown and each timer runs once now and then repeats.
            StopTimers();
            if (!SettingsData.Instance.IsValidated)
            {
                SelectToolbarButton(ToolbarButton.Logout);
            }

            else
            {
                SelectToolbarButton(ToolbarButton.Account);
                SynchronizeDataFromWeb();
                StartHeartbeatTimer();
                this.StartUpdateSettingsTimer();
            }

            UpdateButtonStatePerLoginStatus();
        }

        private void StartUpdateSettingsTimer()
        {
            this.UpdateSettingsTimer_Tick(this, null);//we want this to run immediately and then every X time
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(UpdateSettingsTimer_Tick);
            // TimeSpan(days, hours, minutes, seconds): the period is syncTimeIntervalMin minutes,
            // initialised to 3.
            dispatcherTimer.Interval = new TimeSpan(0, 0, syncTimeIntervalMin, 0);
            dispatcherTimer.Start();
            _updateSettingsTimer = dispatcherTimer;
        }

        private void StopTimers()
        {
            foreach (DispatcherTimer timer in new[] { _dataSyncTimer, _heartbeatTimer, _updateSettingsTimer })
            {
                if (timer != null)
                    timer.Stop();
            }
        }

        private void ProcessLoggedInEvent(object sender, RoutedEventArgs e)
        {
            // The view setup starts the sync, heartbeat and settings timers.
            InitializeView();

            // Marking handled stops LoggedIn bubbling past this window.
            e.Handled = true;
        }

        private void ProcessLoggedOutEvent(object sender, RoutedEventArgs e)
        {
            InitializeView();

            e.Handled = true;
        }

        /// <summary>
        /// Each selection builds a new view, so state held by the previous one, such as typed text,
        /// is discarded.
        /// </summary>
        private void SelectToolbarButton(ToolbarButton button)
        {
            switch (button)
            {
                case ToolbarButton.Account:
                    contentControl1.Content = new AccountView();
                    break;
                case ToolbarButton.Support:
                    contentControl1.Content = new SupportView();
                    break;
                case ToolbarButton.About:
                    contentControl1.Content = new AboutView();
                    break;
                case ToolbarButton.Logout:
                    contentControl1.Content = new LoginView();
                    break;
            }
        }

        private void StartHeartbeatTimer()
        {
            HeartbeatTimer_Tick(this, null);//we want this to run immediately and then every X time
            var heartbeatTimer = new DispatcherTimer();
            heartbeatTimer.Tick += HeartbeatTimer_Tick;
            // Same layout: the period is heartbeatTimeIntervalMin minutes.
            heartbeatTimer.Interval = new TimeSpan(0, 0, heartbeatTimeIntervalMin, 0);
            heartbeatTimer.Start();
            _heartbeatTimer = heartbeatTimer;
        }

        /// <summary>
        /// Schedules a synchronization task 
        /// to synchronize all browsers with the web.
        /// </summary>
        private void SynchronizeDataFromWeb()
        {
            DataSyncTimer_Tick(this, null);//we want this to run immediately and then every X time
            var dataSyncTimer = new DispatcherTimer();
            dataSyncTimer.Tick += DataSyncTimer_Tick;
            dataSyncTimer.Interval = new TimeSpan(0, 0, syncTimeIntervalMin, 0);
            dataSyncTimer.Start();
            _dataSyncTimer = dataSyncTimer;
        }

        private void UpdateButtonStatePerLoginStatus()
        {
            if (! SettingsData.Instance.IsValidated)
            {
                Title = "BrabeLia - Logged Out";
            }

            else
            {
                Title = "BrabeLia";
            }
        }
        #endregion
    }
}
