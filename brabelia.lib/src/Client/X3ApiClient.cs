using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using EasyHttp.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brabelia.lib.Client
{
    /// <summary>
    /// Client of the server's API under SettingsData.ApiURL. Each call returns the server's
    /// response whatever its status, or null when no answer came.
    /// </summary>
    public class X3ApiClient
    {
        private const string JsonContentType = "application/json";

        /// <summary>
        /// Each instance holds its own HttpClient, and the callers shown build a new X3ApiClient
        /// for every request.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();

        public HttpResponse Login(string email, string password)
        {
            return _http.Post(BuildUrl("/api/v1/sessions", null), JsonConvert.SerializeObject(new { email, password }), JsonContentType);
        }

        public HttpResponse GetAccount(string token)
        {
            return _http.Get(BuildUrl("/api/v1/account", token));
        }

        public HttpResponse GetSettings(string token)
        {
            return _http.Get(BuildUrl("/api/v1/settings", token));
        }

        public HttpResponse UpdateBlocking(string token, bool enabled)
        {
            return _http.Put(BuildUrl("/api/v1/settings", token), JsonConvert.SerializeObject(new { blocking_enabled = enabled }), JsonContentType);
        }

        public HttpResponse GetUserBlacklists()
        {
            return _http.Get(BuildUrl("/api/v1/blacklists", SettingsData.Instance.AuthToken));
        }

        public HttpResponse GetUserWhitelists()
        {
            return _http.Get(BuildUrl("/api/v1/whitelists", SettingsData.Instance.AuthToken));
        }

        public HttpResponse GetDatabaseChanges(int version)
        {
            return _http.Get(BuildUrl("/api/v1/database_changes?version=" + version, null));
        }

        public HttpResponse VerifyDomain(string token, string url)
        {
            // The url is escaped as a query value. The path already holds '?', so BuildUrl joins
            // the token with '&', as in /api/v1/verify_domain?url=a.com&auth_token=t.
            return _http.Get(BuildUrl("/api/v1/verify_domain?url=" + Uri.EscapeDataString(url), token));
        }

        public HttpResponse SendHeartbeat(string token)
        {
            // Heartbeat, uninstall and login carry any token in the JSON body. BuildUrl therefore
            // gets null and adds no auth_token query.
            return _http.Post(BuildUrl("/api/v1/heartbeats", null), JsonConvert.SerializeObject(new { auth_token = token }), JsonContentType);
        }

        public HttpResponse Uninstall(string token)
        {
            return _http.Post(BuildUrl("/api/v1/uninstalls", null), JsonConvert.SerializeObject(new { auth_token = token }), JsonContentType);
        }

        /// <summary>
        /// The body parsed as dynamic JSON; null for a null response or a body that is not JSON.
        /// </summary>
        public dynamic ReadJson(HttpResponse response)
        {
            if (response == null)
                return null;
            try
            {
                return ToDynamic(JToken.Parse(response.RawText));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Objects become ExpandoObjects, arrays lists, and values plain strings, numbers and
        /// booleans, so that the callers can pass them on and assign them to int fields.
        /// </summary>
        private static object ToDynamic(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    IDictionary<string, object> members = new ExpandoObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                        members[property.Name] = ToDynamic(property.Value);
                    return members;
                case JTokenType.Array:
                    return token.Select(ToDynamic).ToList();
                case JTokenType.Integer:
                    long number = (long)token;
                    // Integers within int range become int so they compare and assign as int. For
                    // example, 5 becomes the int 5, while 3000000000 stays a long.
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                default:
                    return ((JValue)token).Value;
            }
        }

        private static string BuildUrl(string path, string token)
        {
            // ApiURL is joined as it is, so a trailing '/' in it gives a double slash before api.
            string url = SettingsData.Instance.ApiURL + path;
            if (token == null)
                return url;
            return url + (path.Contains("?") ? "&" : "?") + "auth_token=" + Uri.EscapeDataString(token);
        }
    }
}
