using System;
using System.IO;
using brabelia.lib.Client;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Management;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;


namespace BrabeLiaUninstallExe
{
    class Program
    {
        /// <summary>
        /// Deletes the two Firefox configuration files under the fixed install folder. The folder
        /// is Program Files (x86) on 64-bit Windows and Program Files otherwise. A missing file is
        /// skipped.
        /// </summary>
        public static void UnsetFirefoxPref()
        {
            String path;
            String path1;

            if (Environment.Is64BitOperatingSystem == true)
            {
                path = "C:\\Program Files (x86)\\Mozilla Firefox\\mozilla.cfg";
                path1 = "C:\\Program Files (x86)\\Mozilla Firefox\\defaults\\pref\\local-settings.js";

                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException iox)
                    {
                        // An IOException is reported and the next file is still tried. Other
                        // exception types escape to the caller's catch in Main.
                        Console.WriteLine("Could not remove " + path + ": " + iox.Message);
                    }
                }

                if (File.Exists(path1))
                {
                    try
                    {
                        File.Delete(path1);
                    }
                    catch (IOException iox)
                    {
                        Console.WriteLine("Could not remove " + path1 + ": " + iox.Message);
                    }
                }
            }
            else
            {
                path = "C:\\Program Files\\Mozilla Firefox\\mozilla.cfg";
                path1 = "C:\\Program Files\\Mozilla Firefox\\defaults\\pref\\local-settings.js";


                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException iox)
                    {
                        Console.WriteLine("Could not remove " + path + ": " + iox.Message);
                    }
                }

                if (File.Exists(path1))
                {
                    try
                    {
                        File.Delete(path1);
                    }
                    catch (IOException iox)
                    {
                        Console.WriteLine("Could not remove " + path1 + ": " + iox.Message);
                    }
                }
            }

        }

        public static void UnSetIEProxyCheckbox()
        {
            Process p = new System.Diagnostics.Process();

            try
            {
                p.StartInfo.FileName = "C:\\Windows\\System32\\rundll32.exe";
                p.StartInfo.Arguments = "shell32.dll,Control_RunDLL inetcpl.cpl,Internet,4";
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                p.Start();
            }
            catch (Exception e)
            {
                // If rundll32 cannot start, no keys are sent and Main goes on to UnsetFirefoxPref.
                Console.WriteLine("Could not open the Internet settings: " + e.Message);
                return;
            }

            // The dialog opens asynchronously, so the one-second waits give it time to reach the
            // foreground. SendKeys types into whatever window has focus, so if the dialog is
            // slower than this, the keystrokes land elsewhere.
            Thread.Sleep(1000);
            SendKeys.SendWait("%L");

            Thread.Sleep(1000);
            SendKeys.SendWait("%X");

            Thread.Sleep(100);

            Thread.Sleep(100);
            // The two Escapes close the dialog after the Alt+L and Alt+X key presses have been
            // sent to it.
            SendKeys.SendWait("{ESC}");
            SendKeys.SendWait("{ESC}");

            Console.WriteLine("Proxy setting restored");

        }

        /// <summary>
        /// The order matters here. The token is read and the uninstall notification is sent first,
        /// then the proxy is switched off and the Firefox files are removed. A failure in the first
        /// block is reported and the proxy cleanup still runs.
        /// </summary>
        static void Main(string[] args)
        {
            X3ApiClient client = new X3ApiClient();

            try
            {
                
            
                // This relative value is always replaced by one of the absolute paths below.
                String configFile = "config.x3w";

                if (Environment.Is64BitOperatingSystem == true)
                {
                    configFile = "C:\\Program Files (x86)\\SyreVio\\BrabeLia\\config.x3w";
                }
                else
                {
                    configFile = "C:\\Program Files\\SyreVio\\BrabeLia\\config.x3w";
                }

                String token;

                Console.WriteLine("Opening config file..");

                // If the main config file does not exist, neither the backup nor the notification
                // is tried.
                if (File.Exists(configFile))
                {
                    using (FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read))
                    {
                        //this is how we will read the locally stored file and extract the token.
                        using (StreamReader sr = new StreamReader(fs))
                        {

                            Console.WriteLine("Reading config file...");
                            if (sr.EndOfStream)
                            {
                                // no token to read
                                token = null;
                            }
                            else
                            {
                                // Only the first line is taken as the token. The rest of the file
                                // is ignored.
                                token = sr.ReadLine();
                                Console.WriteLine("Retreived token...");
                            }
                        }
                    }

                    // A null token from an empty file and an empty first line both fall through to
                    // the backup file.
                    if (string.IsNullOrEmpty(token))
                    {
                        //we have not read the token, either because  the file is locked or no token was stored there, lets try the back up file
                        try
                        {
                            String bconfigFile = "configbackup.x3w";

                            if (Environment.Is64BitOperatingSystem == true)
                            {
                                bconfigFile = "C:\\Program Files (x86)\\SyreVio\\BrabeLia\\configbackup.x3w";
                            }
                            else
                            {
                                bconfigFile = "C:\\Program Files\\SyreVio\\BrabeLia\\configbackup.x3w";
                            }


                            Console.WriteLine("Opening config backup file..");

                            // If the backup file is missing, the token stays empty and no
                            // notification is sent.
                            if (File.Exists(bconfigFile))
                            {
                                using (FileStream fs = new FileStream(bconfigFile, FileMode.Open, FileAccess.Read))
                                {
                                    //this is how we will read the locally stored file and extract the token.
                                    using (StreamReader sr = new StreamReader(fs))
                                    {

                                        Console.WriteLine("Reading config file...");
                                        if (sr.EndOfStream)
                                        {
                                            // no token to read
                                            token = null;
                                        }
                                        else
                                        {
                                            token = sr.ReadLine();
                                            Console.WriteLine("Retreived token...");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception: Uninstall notification error: " + e.ToString());
                        }

                    }

                    // A request is sent only for a non-empty token. The response is not checked,
                    // so a failed notification still goes on to the proxy cleanup.
                    if (string.IsNullOrEmpty(token) == false)
                    {
                        //from here, we send the uninstall notification
                        client.Uninstall(token);

                        Console.WriteLine("sending http response...");
                    }
                }
            }catch(Exception e)
            {
                Console.WriteLine("Exception: Uninstall notification error: " + e.ToString());
            }

            try
            {
                string subKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

                // Registry.GetValue returns the default 0 only when the value is missing. If the
                // whole key is missing it returns null, the unboxing cast throws, and the catch
                // below ends the process.
                if ((Int32)Registry.GetValue(subKey, "ProxyEnable", 0) == 1)
                {
                    Registry.SetValue(subKey, "ProxyEnable", 0);
                    Console.WriteLine("changing proxy settings");
                }

                // This runs whether or not ProxyEnable was already 0.
                UnSetIEProxyCheckbox();
                UnsetFirefoxPref();

            }catch(Exception e)
            {
                Console.WriteLine("Exception: Uninstall notification error: " + e.ToString());
                Environment.Exit(0);
            }

        
        }
    }
}
