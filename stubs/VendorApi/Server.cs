// Replacement for the vendor's server, used for local runs and tests: answers the API from a JSON data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VendorApi
{
    public class Server
    {
        private const string SignInPage = "<!DOCTYPE html>\n<html><head><title>Sign in</title></head><body><form method=\"post\" action=\"/users/sign_in\">"
            + "<input name=\"email\"><input name=\"password\" type=\"password\"><button>Sign in</button></form></body></html>\n";

        private readonly JArray users;
        private readonly List<JObject> versions;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly List<string> received = new List<string>();
        private readonly object sync = new object();
        private HttpListener listener;
        private Thread worker;

        /// <summary>
        /// Loads the users and the database versions; nothing is written back to the file.
        /// </summary>
        public Server(string dataFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            users = (JArray)data["users"];
            versions = data["database"]["versions"].Cast<JObject>().OrderBy(v => (long)v["version"]).ToList();
        }

        /// <summary>
        /// A copy of the lines "heartbeat TOKEN" and "uninstall TOKEN" accepted so far.
        /// </summary>
        public List<string> Received
        {
            get
            {
                lock (sync)
                {
                    return new List<string>(received);
                }
            }
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            worker = new Thread(Serve) { IsBackground = true, Name = "VendorApi" };
            worker.Start(listener);
        }

        public void Stop()
        {
            if (listener == null)
            {
                return;
            }
            listener.Close();
            worker.Join(5000);
            listener = null;
        }

        private void Serve(object state)
        {
            HttpListener current = (HttpListener)state;
            while (current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.Abort();
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            Func<JObject, JObject, KeyValuePair<int, JToken>> answer = Answer(route, request);
            if (route == "GET /users/sign_in")
            {
                Write(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SignInPage));
                return;
            }
            if (answer == null)
            {
                Send(context, 404, Error("not found"));
                return;
            }
            JObject body = null;
            if (request.HttpMethod == "POST" || request.HttpMethod == "PUT")
            {
                body = ReadBody(request);
                if (body == null)
                {
                    Send(context, 400, Error("malformed JSON body"));
                    return;
                }
            }
            bool notice = route == "POST /api/v1/heartbeats" || route == "POST /api/v1/uninstalls";
            string token = notice ? (string)body["auth_token"] : request.QueryString["auth_token"];
            JObject user = null;
            if (route != "POST /api/v1/sessions" && route != "GET /api/v1/database_changes" && (user = UserFor(token)) == null)
            {
                Send(context, 401, Error("unknown token"));
                return;
            }
            if (notice)
            {
                string line = (route.EndsWith("heartbeats") ? "heartbeat " : "uninstall ") + token;
                lock (sync)
                {
                    received.Add(line);
                }
                Console.WriteLine(line);
            }
            KeyValuePair<int, JToken> result = answer(user, body);
            Send(context, result.Key, result.Value);
        }

        /// <summary>
        /// The answer of a route as a function of the token's user and the body; null for an unknown route.
        /// </summary>
        private Func<JObject, JObject, KeyValuePair<int, JToken>> Answer(string route, HttpListenerRequest request)
        {
            switch (route)
            {
                case "POST /api/v1/sessions":
                    return (u, body) => Login(body);
                case "GET /api/v1/database_changes":
                    long since = 0;
                    string version = request.QueryString["version"];
                    if (version != null && !long.TryParse(version, out since))
                    {
                        return (u, body) => Reply(400, Error("version is not a number"));
                    }
                    return (u, body) => Reply(200, DatabaseChanges(since));
                case "GET /api/v1/account":
                    return (u, body) => Reply(200, new JObject { ["first_name"] = u["first_name"], ["last_name"] = u["last_name"], ["email"] = u["email"], ["premium"] = u["premium"] });
                case "GET /api/v1/settings":
                    return (u, body) => Reply(200, new JObject { ["blocking_enabled"] = u["blocking_enabled"], ["getting_started"] = u["getting_started"] });
                case "PUT /api/v1/settings":
                    return UpdateSettings;
                case "GET /api/v1/blacklists":
                    return (u, body) => Reply(200, new JArray(u["blacklist"].Select(url => new JObject { ["url"] = url })));
                case "GET /api/v1/whitelists":
                    return (u, body) => Reply(200, new JArray(u["whitelist"].Select(url => new JObject { ["url"] = url })));
                case "GET /api/v1/verify_domain":
                    return (u, body) => VerifyDomain(u, request.QueryString["url"]);
                case "POST /api/v1/heartbeats":
                case "POST /api/v1/uninstalls":
                    return (u, body) => Reply(201, new JObject());
                default:
                    return null;
            }
        }

        private KeyValuePair<int, JToken> Login(JObject body)
        {
            string email = (string)body["email"];
            JObject user = users.Cast<JObject>().FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
            if (user == null || (string)user["password"] != (string)body["password"])
            {
                return Reply(401, Error("wrong email or password"));
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = (string)user["email"];
            return Reply(200, new JObject { ["auth_token"] = token });
        }

        private JObject UserFor(string token)
        {
            string email;
            if (token == null || !tokens.TryGetValue(token, out email))
            {
                return null;
            }
            return users.Cast<JObject>().First(u => (string)u["email"] == email);
        }

        private static KeyValuePair<int, JToken> UpdateSettings(JObject user, JObject body)
        {
            JToken enabled = body["blocking_enabled"];
            if (enabled == null || (enabled.Type != JTokenType.Boolean && enabled.Type != JTokenType.Integer))
            {
                return Reply(400, Error("blocking_enabled must be true or false"));
            }
            user["blocking_enabled"] = (bool)enabled;
            return Reply(200, new JObject { ["blocking_enabled"] = user["blocking_enabled"] });
        }

        /// <summary>
        /// Blacklist before whitelist; on each list the host itself, then each parent domain in turn.
        /// </summary>
        private static KeyValuePair<int, JToken> VerifyDomain(JObject user, string url)
        {
            string host = url == null ? null : HostOf(url);
            if (string.IsNullOrEmpty(host))
            {
                return Reply(400, Error("url has no host"));
            }
            string[] lists = { "blacklist", "whitelist" };
            for (int listed = 1; listed >= 0; listed--)
            {
                HashSet<string> names = new HashSet<string>(user[lists[1 - listed]].Select(n => HostOf((string)n)));
                for (string name = host; name != null; name = name.Contains('.') ? name.Substring(name.IndexOf('.') + 1) : null)
                {
                    if (names.Contains(name))
                    {
                        return Reply(200, new JObject { ["domain_path"] = name, ["user_listed"] = listed });
                    }
                }
            }
            return Reply(200, new JObject { ["domain_path"] = host, ["user_listed"] = 2 });
        }

        private static string HostOf(string url)
        {
            string text = url.Trim();
            Uri uri;
            if (!Uri.TryCreate(text.Contains("://") ? text : "http://" + text, UriKind.Absolute, out uri))
            {
                return null;
            }
            string host = uri.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        /// <summary>
        /// Every change of the versions newer than since, merged in version order.
        /// </summary>
        private JObject DatabaseChanges(long since)
        {
            JObject domains = Table("additions", "deletions");
            JObject badwords = Table("additions", "deletions", "updates");
            JObject suffixes = Table("additions", "deletions");
            long newest = since;
            foreach (JObject version in versions.Where(v => (long)v["version"] > since))
            {
                newest = (long)version["version"];
                Merge(domains, version["domain_table_changes"], "domain");
                Merge(badwords, version["badword_table_changes"], "bad_word");
                Merge(suffixes, version["suffix_table_changes"], "suffix");
            }
            return new JObject
            {
                ["version"] = newest,
                ["domain_table_changes"] = domains,
                ["badword_table_changes"] = badwords,
                ["suffix_table_changes"] = suffixes,
            };
        }

        private static JObject Table(params string[] lists)
        {
            JObject table = new JObject();
            foreach (string list in lists)
            {
                table[list] = new JArray();
            }
            return table;
        }

        /// <summary>
        /// An addition cancels a pending deletion or update, a deletion cancels a pending addition or update,
        /// and an update of a pending addition changes that addition's score.
        /// </summary>
        private static void Merge(JObject table, JToken changes, string key)
        {
            foreach (JObject entry in Entries(changes, "additions"))
            {
                Remove(table, "deletions", key, entry);
                Remove(table, "updates", key, entry);
                Put(table, "additions", key, entry);
            }
            foreach (JObject entry in Entries(changes, "deletions"))
            {
                Remove(table, "additions", key, entry);
                Remove(table, "updates", key, entry);
                Put(table, "deletions", key, entry);
            }
            foreach (JObject entry in Entries(changes, "updates"))
            {
                JObject added = Find(table, "additions", key, entry);
                if (added != null)
                {
                    added["score"] = entry["score"];
                }
                else
                {
                    Put(table, "updates", key, entry);
                }
            }
        }

        private static IEnumerable<JObject> Entries(JToken changes, string list)
        {
            JToken entries = changes == null ? null : changes[list];
            return entries == null ? Enumerable.Empty<JObject>() : entries.Cast<JObject>().Select(e => (JObject)e.DeepClone());
        }

        private static JObject Find(JObject table, string list, string key, JObject entry)
        {
            JArray entries = (JArray)table[list];
            return entries == null ? null : entries.Cast<JObject>().FirstOrDefault(e => string.Equals((string)e[key], (string)entry[key], StringComparison.OrdinalIgnoreCase));
        }

        private static void Remove(JObject table, string list, string key, JObject entry)
        {
            JObject found = Find(table, list, key, entry);
            if (found != null)
            {
                found.Remove();
            }
        }

        private static void Put(JObject table, string list, string key, JObject entry)
        {
            JObject found = Find(table, list, key, entry);
            if (found != null)
            {
                found.Replace(entry);
            }
            else
            {
                ((JArray)table[list]).Add(entry);
            }
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            try
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    return JToken.Parse(reader.ReadToEnd()) as JObject;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static KeyValuePair<int, JToken> Reply(int status, JToken json)
        {
            return new KeyValuePair<int, JToken>(status, json);
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = message };
        }

        private static void Send(HttpListenerContext context, int status, JToken json)
        {
            Write(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private static void Write(HttpListenerContext context, int status, string contentType, byte[] bytes)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
