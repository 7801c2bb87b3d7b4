using System;
using System.IO;
using brabelia.lib;
using brabelia.lib.Client;
using VendorApi;
using Xunit;

namespace BrabeLia.Tests
{
    /// <summary>
    /// Sign-in, the account and its settings, and heartbeats against the replacement server.
    /// </summary>
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own server and
        /// SettingsData points at it until Dispose stops it.
        /// </summary>
        private readonly Server _server = TestEnvironment.StartServer();

        public void Dispose()
        {
            _server.Stop();
        }

        private static string StoredToken(string fileName)
        {
            // The token is the first line of the file in the program folder.
            return File.ReadAllLines(Path.Combine(TestEnvironment.Folder, fileName))[0];
        }

        [Fact]
        public void LoginStoresTheTokenAndAWrongPasswordIsRefused()
        {
            var api = new ApiController();
            // SettingsData.Instance is shared by every test, so the token is cleared first and the
            // refusal is checked from a signed-out state.
            SettingsData.Instance.AuthToken = null;
            Assert.False(api.Login("parent@example.com", "wrong"));
            Assert.False(SettingsData.Instance.IsValidated);

            // A good login must write the same token to both the config file and its backup.
            Assert.True(api.Login("parent@example.com", "secret1"));
            Assert.True(SettingsData.Instance.IsValidated);
            Assert.Equal(SettingsData.Instance.AuthToken, StoredToken("config.x3w"));
            Assert.Equal(SettingsData.Instance.AuthToken, StoredToken("configbackup.x3w"));
        }

        [Fact]
        public void AccountAndSettingsAreReadBackAfterUpdateBlocking()
        {
            var api = new ApiController();
            Assert.True(api.Login("kid@example.com", "secret2"));
            Account account = api.GetAccountSettings();
            Assert.Equal("Kim", account.FName);
            Assert.Equal("Kid", account.LName);
            Assert.Equal("kid@example.com", account.Email);
            Assert.False(account.PremiumMember);

            SettingsData.Instance.GettingStartedCheck();
            Assert.True(SettingsData.Instance.GettingStarted);
            foreach (bool enabled in new[] { true, false })
            {
                // The server gets the new value and the local flag is set to the opposite. Only
                // UpdateSettings reading the value back can make the check pass.
                new X3ApiClient().UpdateBlocking(SettingsData.Instance.AuthToken, enabled);
                SettingsData.Instance.BlockingEnabled = !enabled;
                SettingsData.Instance.UpdateSettings();
                Assert.Equal(enabled, SettingsData.Instance.BlockingEnabled);
            }
        }

        [Fact]
        public void HeartbeatReachesTheServer()
        {
            Assert.True(new ApiController().Login("parent@example.com", "secret1"));
            new HeartbeatLogger().Log();
            // The server records each heartbeat as "heartbeat " followed by the token.
            Assert.Contains("heartbeat " + SettingsData.Instance.AuthToken, _server.Received);
        }

        [Fact]
        public void WithTheServerDownThereIsNoAnswer()
        {
            // With nothing listening, every call must come back as null or false rather than
            // throwing.
            TestEnvironment.ServerDown();
            var client = new X3ApiClient();
            Assert.Null(client.GetSettings("any"));
            Assert.Null(client.ReadJson(null));
            Assert.False(new ApiController().Login("parent@example.com", "secret1"));
            Assert.Null(new ApiController().GetAccountSettings());
        }
    }
}
