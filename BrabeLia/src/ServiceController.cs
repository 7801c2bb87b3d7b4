using System;
using brabelia.lib;
using System.Net;
using System.Threading;
namespace BrabeLia
{
    /// <summary>
    /// Provides static functions for all interactions with the background service
    /// </summary>
    public static class ServiceController
    {
        #region Fields (4)

        private static brabelia.lib.Web.MonitorService _service;
        private static System.DateTime _lastAlert;
        private static Timer _tmr = null;
        private static bool _serviceUp = false;
        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Subscribes to the monitor's events and process shutdown. It starts a timer that tries to
        /// start the monitor every 30 seconds once the settings are validated.
        /// </summary>
        static ServiceController()
        {
            _lastAlert = System.DateTime.Now;
            _service = new brabelia.lib.Web.MonitorService();
            _service.AfterPornAccess += AfterPornAccessed;
            System.AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            System.AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            // The event is passed as timer state; the callback never signals it.
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // the timer will call back once every 30 seconds
            _tmr = new Timer(_timerCallback, autoEvent, 30000, 30000); // check every 30 seconds to start service.
        }

        #endregion Constructors

        #region Methods (9)

        /// <summary>
        /// Checks whether the server sign-in page can be reached
        /// </summary>
        /// <returns>true if the server answered with OK</returns>
        public static bool CheckConnection()
        {
            // Any status other than OK counts as unreachable. Exceptions other than WebException
            // are not caught here.
            var request = (HttpWebRequest)WebRequest.Create(SettingsData.Instance.ApiURL + "/users/sign_in");
            bool reachable = false;
            // 15000 ms gives a 15 second timeout.
            request.Timeout = 15000;
            request.Credentials = CredentialCache.DefaultNetworkCredentials;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {

                        reachable = true;
                    }

                }
            }
             catch(WebException ex)
            {
                Diagnostic.Debug(String.Format("[Error checking connection service] {0}", ex.Message));
                reachable = false;
            }

            return reachable;
        }

        /// <summary>
        /// Cause the service to reload its cache list of sites
        /// Causes the server to be checked for any changes
        /// </summary>
        public static void ResetMonitorCache()
        {
            if (_service != null)
            {
                _service.ResetCache();
            }
        }

        public static void ResetMonitorContentChecker()
        {
            if (_service != null)
                _service.ResetContentChecker();
        }

        /// <summary>
        /// Ensure monitor is closed on application quit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            Diagnostic.Debug("[ServiceController] BrabeLia is quitting for AppDomain Unload.");
            StopMonitor();
        }

        /// <summary>
        /// Ensure monitor is closed on application quit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Diagnostic.Debug("[ServiceController] BrabeLia is quitting for Process Exit.");
            StopMonitor();
        }

        /// <summary>
        /// Returns early when the settings are not validated; when they are, nothing else is done
        /// here.
        /// </summary>
        public static void AfterPornAccessed(brabelia.lib.Web.PageData pageData)
        {
            Diagnostic.Debug("[ServiceController] handling porn access");
            if (!SettingsData.Instance.IsValidated)
            {

                return;
            }
        }

        /// <summary>
        /// TimerCallback for periodic checks.   Don't open monitor until not in guest mode
        /// </summary>
        /// <param name="stateInfo"></param>
        public static void _timerCallback(Object stateInfo)
        {

            // The monitor is not started in guest mode. Once _serviceUp is true, later ticks do
            // nothing.
            if (_serviceUp == false && SettingsData.Instance.IsValidated )
            {
                StartMonitor();

            }

        }

        /// <summary>
        /// Start the Monitor if it is not already started
        /// </summary>
        public static void StartMonitor()
        {
            if (_service == null)
            {
                _serviceUp = false;
                return;
            }
            // _serviceUp is set only once Start succeeds, so the timer retries a failed start.
            if (_service != null && _serviceUp == false)
            {
                try
                {
                    Diagnostic.Debug("[ServiceController] starting monitor");
                    _service.Start();
                    _serviceUp = true;
                }
                catch (System.Exception e)
                {
                    Diagnostic.Debug(String.Format("[Error starting service] {0}", e.Message));
                }
            }           
        }

        /// <summary>
        /// Stop the monitor if it is not already stopped
        /// </summary>
        public static void StopMonitor()
        {
            if (_service == null)
            {
                _serviceUp = false;
                return;
            }
            // Stop is only called after a start was recorded, so calling StopMonitor from both
            // ProcessExit and DomainUnload stops the monitor once.
            if (_service != null && _serviceUp == true)
            {
                try
                {
                    Diagnostic.Debug("[ServiceController] stopping monitor");
                    _service.Stop();
                }
                catch (System.Exception e)
                {
                    Diagnostic.Debug(String.Format("[Error stopping service] {0}", e.Message));
                }
                _serviceUp = false;
            }
        }
        #endregion Methods
    }
}
