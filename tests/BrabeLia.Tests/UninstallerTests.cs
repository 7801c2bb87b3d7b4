using System;
using System.Diagnostics;
using System.IO;
using brabelia.lib.Client;
using VendorApi;
using Xunit;

namespace BrabeLia.Tests
{
    /// <summary>
    /// The built uninstaller under Mono, in a folder of its own, against the replacement server.
    /// </summary>
    public class UninstallerTests : IDisposable
    {
        // Main's Windows paths name a file in the working directory here.
        private const string InstallFolder = @"C:\Program Files (x86)\SyreVio\BrabeLia\";

        private readonly Server _server = TestEnvironment.StartServer();
        /// <summary>
        /// Each test gets its own folder, so the token and Firefox files cannot leak between tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public UninstallerTests()
        {
            Directory.CreateDirectory(_folder);
            // The uninstaller runs from a copy of itself and its libraries in that folder.
            foreach (string file in new[] { "BrabeLiaUninstallExe.exe", "brabelia.lib.dll", "EasyHttp.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(TestEnvironment.Folder, file), Path.Combine(_folder, file));
            }
            // The uninstaller reads the server address from its own config file.
            SetApiUrl(brabelia.lib.SettingsData.Instance.ApiURL);
        }

        private void SetApiUrl(string url)
        {
            File.WriteAllText(Path.Combine(_folder, "BrabeLiaUninstallExe.exe.config"), "<configuration><appSettings><add key=\"ApiURL\" value=\""
                + url + "\" /></appSettings></configuration>");
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_folder, true);
        }

        private static string NewToken()
        {
            var client = new X3ApiClient();
            // This signs in through the client alone and returns the token from the reply.
            return client.ReadJson(client.Login("parent@example.com", "secret1")).auth_token;
        }

        private void RunUninstaller(string config, string backup)
        {
            File.WriteAllText(Path.Combine(_folder, InstallFolder + "config.x3w"), config);
            File.WriteAllText(Path.Combine(_folder, InstallFolder + "configbackup.x3w"), backup);
            // Standard output is read to the end before waiting. Otherwise a full pipe could block
            // the child and the wait would time out.
            var start = new ProcessStartInfo("mono", "BrabeLiaUninstallExe.exe") { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                // The run must end within 60 seconds.
                Assert.True(process.WaitForExit(60000));
            }
        }

        [Fact]
        public void SendsTheUninstallNoticeForTheStoredToken()
        {
            string token = NewToken();
            string backupToken = NewToken();
            RunUninstaller(token + "\n", backupToken + "\n");
            // Only the config file's token is sent when that file has one.
            Assert.Equal(new[] { "uninstall " + token }, _server.Received);

            // With the config file empty, the backup's token is sent. The server's list keeps the
            // first notice.
            RunUninstaller("", backupToken + "\n");
            Assert.Equal(new[] { "uninstall " + token, "uninstall " + backupToken }, _server.Received);
        }

        [Fact]
        public void AFailedNoticeStillRemovesTheFirefoxConfig()
        {
            // An address without its scheme makes sending the notice throw.
            SetApiUrl(new Uri(brabelia.lib.SettingsData.Instance.ApiURL).Authority);
            // On this platform the Windows path names a file inside the test folder.
            string firefoxConfig = Path.Combine(_folder, @"C:\Program Files (x86)\Mozilla Firefox\mozilla.cfg");
            File.WriteAllText(firefoxConfig, "");
            // The empty backup leaves one token to try.
            RunUninstaller(NewToken() + "\n", "");
            Assert.Empty(_server.Received);
            // The notice fails, yet the Firefox file must still be deleted.
            Assert.False(File.Exists(firefoxConfig));
        }
    }
}
