/*
 * Runs at startup. A second copy of the program shows a warning and ends its own process.
 * Otherwise machine details are read through WMI into SettingsData, the monitor is started and a
 * MainWindow is created. The monitor is stopped both on application exit and in the finalizer. The
 * WMI readers log their own errors, so startup goes on with whatever fields were filled.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using brabelia.lib;
using System.Windows.Forms;
using System.Management;

namespace BrabeLia
{
    /// <summary>
    /// Interaction logic for App.xaml.
    /// This contains logic that is to be performed when
    /// the application is being closed or killed.
    /// </summary>
    public partial class App
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            //Check if program is already running
            if (System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length > 1)
            {
                // The process list includes this one, so a count above one means another process
                // with the same executable name is already running.
                System.Windows.Forms.MessageBox.Show(ContentStrings.ProgramAlreadyRunning, 
                    "BrabeLia - Important Message", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.ServiceNotification);

                // Shutdown lets the application end through its normal path, and the Kill below
                // then ends the process at once.
                this.Shutdown();

                // terminate BrabeLia immediately
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }

            else
            {
                // A failure in the machine checks or in starting the monitor is only logged, so
                // the main window is still created.
                try
                {
                    // check machine
                    this.GetSystemDetails();
                    this.GetProcessorId();

                    //Start the monitor
                    ServiceController.StartMonitor();
                }
                catch (Exception ex)
                {
                    Diagnostic.Debug("Exception: " + ex);
                }

                var mainWindow = new MainWindow();
                // A validated user's window is only set minimized and never shown, leaving the
                // tray icon as the way in; otherwise the window opens on its login view.
                if (SettingsData.Instance.IsValidated)
                {
                    mainWindow.WindowState = WindowState.Minimized;
                }
                else
                    mainWindow.Show();
            }
        }

        /// <summary>
        /// Used to stop the monitor when the app closes.
        /// </summary>
        ~App()
        {
            ServiceController.StopMonitor();
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            ServiceController.StopMonitor();
        }

        public void GetProcessorId()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection processors = mc.GetInstances();
                if (processors.Count > 0)
                {
                    // Each processor instance overwrites ProcessorId, so with several processors
                    // the last one enumerated is kept; a missing property makes ToString throw,
                    // which the catch logs.
                    foreach (var obj in mc.GetInstances())
                    {
                        SettingsData.Instance.ProcessorId = obj["ProcessorID"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostic.Debug("Exception: " + ex);
            }
        }

        public void GetSystemDetails()
        {
            try
            {
                ManagementClass computerSystem = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection computers = computerSystem.GetInstances();
                if (computers.Count > 0)
                {
                    foreach (var obj in computerSystem.GetInstances())
                    {
                        // If several instances appear, the last one's values remain; a null
                        // Manufacturer or Model throws here and leaves the later fields unset.
                        SettingsData.Instance.DeviceUserName = obj["Name"].ToString();
                        SettingsData.Instance.Manufacturer = obj["Manufacturer"].ToString();
                        SettingsData.Instance.Model = obj["Model"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostic.Debug("Exception: " + ex);
            }
        }
    }
}
