using System.Net;
using brabelia.lib.Client;

namespace brabelia.lib
{
    /// <summary>
    /// Sign-in and account calls for the views, and the server pages they open in the browser.
    /// </summary>
    public class ApiController
    {
        /// <summary>
        /// Stores the new token and returns true; false on a refusal or without an answer.
        /// </summary>
        public bool Login(string email, string password)
        {
            var client = new X3ApiClient();
            dynamic json = ReadOk(client, client.Login(email, password));
            if (json == null)
                return false;
            SettingsData.Instance.AuthToken = json.auth_token;
            return true;
        }

        /// <summary>
        /// Fills Account.Instance from the server and returns it; null without an answer.
        /// </summary>
        public Account GetAccountSettings()
        {
            var client = new X3ApiClient();
            dynamic json = ReadOk(client, client.GetAccount(SettingsData.Instance.AuthToken));
            if (json == null)
                return null;
            Account account = Account.Instance;
            account.FName = json.first_name;
            account.LName = json.last_name;
            account.Email = json.email;
            account.PremiumMember = json.premium;
            return account;
        }

        public string GetEditAccountUrlString()
        {
            return SettingsData.Instance.ApiURL + "/users/edit?auth_token=" + SettingsData.Instance.AuthToken;
        }

        public string GetRegisterUrlString()
        {
            return SettingsData.Instance.ApiURL + "/users/sign_up";
        }

        public string GetForgotPasswordUrlString()
        {
            return SettingsData.Instance.ApiURL + "/users/password/new";
        }

        public string GetGettingStartedUrlString()
        {
            return SettingsData.Instance.ApiURL + "/getting_started?auth_token=" + SettingsData.Instance.AuthToken;
        }

        internal static dynamic ReadOk(X3ApiClient client, EasyHttp.Http.HttpResponse response)
        {
            if (response == null || response.StatusCode != HttpStatusCode.OK)
                return null;
            return client.ReadJson(response);
        }
    }
}
