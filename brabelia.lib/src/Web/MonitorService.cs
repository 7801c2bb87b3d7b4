using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using brabelia.lib.Web.Engine;
using HtmlAgilityPack;

namespace brabelia.lib.Web
{
    /// <summary>
    /// The browsers' local HTTP proxy on 127.0.0.1:ProxyPort. Search URLs are redirected to their
    /// safe search form; listed sites, and pages whose bad words reach ContentScoreThreshold, raise
    /// AfterPornAccess and are refused while blocking is enabled.
    /// </summary>
    public class MonitorService
    {
        public enum CheckResult
        {
            NotWhiteOrBlack,
            White,
            Black
        }

        public delegate void PageEventHandler(PageData pageData);

        public event PageEventHandler AfterPornAccess;

        /// <summary>
        /// An HTML page whose bad word scores add up to at least this counts as Black.
        /// </summary>
        private const int ContentScoreThreshold = 100;

        private const string BlockPage = "<html><head><title>Blocked</title></head><body><h1>Blocked</h1><p>BrabeLia has blocked this page.</p></body></html>";

        /// <summary>
        /// Client headers not passed on to the site; "Connection: close" is sent instead.
        /// </summary>
        private static readonly string[] DroppedHeaders = { "Proxy-Connection", "Connection", "Keep-Alive", "Accept-Encoding" };

        /// <summary>
        /// Request and answer heads are handled byte for byte as ISO-8859-1.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private DomainChecker _checker;
        private TcpListener _listener;
        private volatile Dictionary<string, int> _badWords = new Dictionary<string, int>();

        public void Start()
        {
            _checker = new DomainChecker(true, DomainChecker.DataSource.Database, DomainChecker.ListSearchTechnique.DatabaseQuery);
            ResetContentChecker();
            _listener = new TcpListener(IPAddress.Loopback, SettingsData.Instance.ProxyPort);
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "MonitorService" }.Start(_listener);
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }

        public void ResetCache()
        {
            if (_checker != null)
                _checker.ResetCache();
        }

        /// <summary>
        /// Reads the bad words and their scores anew from badword_table; on a database error the
        /// words read before stay in use.
        /// </summary>
        public void ResetContentChecker()
        {
            var badWords = new Dictionary<string, int>();
            try
            {
                using (var connection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", SettingsData.Instance.SqlDatabaseName)))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("SELECT bad_word, score FROM badword_table", connection))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                                badWords[reader.GetString(0).ToLowerInvariant()] = Convert.ToInt32(reader.GetValue(1));
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                Diagnostic.Debug("MonitorService: SQLiteException: " + e);
                return;
            }
            _badWords = badWords;
        }

        private void Listen(object state)
        {
            var listener = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }
                new Thread(Handle) { IsBackground = true }.Start(client);
            }
        }

        private void Handle(object state)
        {
            using (var client = (TcpClient)state)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string[] head = ReadHead(stream);
                    string[] requestLine = head == null ? null : head[0].Split(' ');
                    if (requestLine == null || requestLine.Length != 3)
                        return;
                    if (requestLine[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                        Tunnel(stream, requestLine[1]);
                    else
                        Serve(stream, requestLine, head);
                }
                catch (Exception e)
                {
                    Diagnostic.Debug("MonitorService: " + e.Message);
                }
            }
        }

        private void Serve(NetworkStream stream, string[] requestLine, string[] head)
        {
            string url = requestLine[1];
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
            {
                Respond(stream, "400 Bad Request", string.Empty, string.Empty);
                return;
            }
            ISearchEngine engine = SearchEngineFor(uri.Host, url);
            if (engine != null && uri.Query.Length > 0)
            {
                string safeUrl = engine.ForceSafeSearch();
                if (safeUrl != url)
                {
                    Respond(stream, "302 Found", "Location: " + safeUrl + "\r\n", string.Empty);
                    return;
                }
            }
            CheckResult check = Evaluate(url);
            if (check == CheckResult.Black && Flag(stream, url))
                return;
            byte[] answer = Forward(stream, uri, requestLine[0], head);
            if (check != CheckResult.White && ContentScore(answer) >= ContentScoreThreshold && Flag(stream, url))
                return;
            stream.Write(answer, 0, answer.Length);
        }

        /// <summary>
        /// Judges the host alone, then either refuses or relays bytes both ways until either side
        /// closes.
        /// </summary>
        private void Tunnel(NetworkStream stream, string authority)
        {
            int colon = authority.LastIndexOf(':');
            string host = colon > 0 ? authority.Substring(0, colon) : authority;
            int port = colon > 0 ? int.Parse(authority.Substring(colon + 1)) : 443;
            if (Evaluate(host) == CheckResult.Black && Flag(stream, host))
                return;
            using (var site = new TcpClient(host.Trim('[', ']'), port))
            {
                NetworkStream siteStream = site.GetStream();
                byte[] established = Latin1.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                stream.Write(established, 0, established.Length);
                var upstream = new Thread(() => Pump(stream, siteStream)) { IsBackground = true };
                upstream.Start();
                Pump(siteStream, stream);
                upstream.Join();
            }
        }

        /// <summary>
        /// Copies until the source ends or fails, then closes both streams so that the copy in the
        /// other direction ends too.
        /// </summary>
        private static void Pump(NetworkStream from, NetworkStream to)
        {
            try
            {
                from.CopyTo(to);
            }
            catch (Exception)
            {
                // A closed side ends the tunnel.
            }
            from.Close();
            to.Close();
        }

        /// <summary>
        /// The local lists first; the server is asked only where they know nothing.
        /// </summary>
        private CheckResult Evaluate(string url)
        {
            CheckResult result = _checker.EvaluateDomain(url);
            if (result == CheckResult.NotWhiteOrBlack)
                result = _checker.VerifyDomainFromServer(url);
            return result;
        }

        /// <summary>
        /// Raises AfterPornAccess and, while blocking is enabled, answers with the block page.
        /// Returns whether the request was refused.
        /// </summary>
        private bool Flag(NetworkStream stream, string url)
        {
            PageEventHandler handler = AfterPornAccess;
            if (handler != null)
                handler(new PageData(url));
            if (!SettingsData.Instance.BlockingEnabled)
                return false;
            Respond(stream, "403 Forbidden", "Content-Type: text/html; charset=utf-8\r\n", BlockPage);
            return true;
        }

        /// <summary>
        /// Sends the request to the site as HTTP/1.0 with "Connection: close" and returns its whole
        /// answer, head included.
        /// </summary>
        private static byte[] Forward(NetworkStream stream, Uri uri, string method, string[] head)
        {
            var request = new StringBuilder(method + " " + uri.PathAndQuery + " HTTP/1.0\r\n");
            int contentLength = 0;
            for (int i = 1; i < head.Length; i++)
            {
                int colon = head[i].IndexOf(':');
                string name = colon < 0 ? head[i] : head[i].Substring(0, colon).Trim();
                if (Array.Exists(DroppedHeaders, dropped => dropped.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(head[i].Substring(colon + 1).Trim(), out contentLength);
                request.Append(head[i]).Append("\r\n");
            }
            request.Append("Connection: close\r\n\r\n");

            byte[] body = new BinaryReader(stream).ReadBytes(contentLength);

            using (var site = new TcpClient(uri.DnsSafeHost, uri.Port))
            using (var answer = new MemoryStream())
            {
                NetworkStream siteStream = site.GetStream();
                byte[] requestHead = Latin1.GetBytes(request.ToString());
                siteStream.Write(requestHead, 0, requestHead.Length);
                siteStream.Write(body, 0, body.Length);
                siteStream.CopyTo(answer);
                return answer.ToArray();
            }
        }

        /// <summary>
        /// The sum of the scores of the bad words in the text of an HTML answer, each occurrence
        /// counting; 0 for any other answer.
        /// </summary>
        private int ContentScore(byte[] answer)
        {
            string text = Latin1.GetString(answer);
            int bodyStart = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            if (bodyStart < 4 || !Regex.IsMatch(text.Substring(0, bodyStart), @"^Content-Type:\s*text/html", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                return 0;
            var document = new HtmlDocument();
            document.LoadHtml(Encoding.UTF8.GetString(answer, bodyStart, answer.Length - bodyStart));
            Dictionary<string, int> badWords = _badWords;
            int score = 0;
            foreach (Match word in Regex.Matches(document.DocumentNode.InnerText.ToLowerInvariant(), @"\w+"))
            {
                int value;
                if (badWords.TryGetValue(word.Value, out value))
                    score += value;
            }
            return score;
        }

        /// <summary>
        /// The engine that enforces safe search on the given host, or null.
        /// </summary>
        private static ISearchEngine SearchEngineFor(string host, string url)
        {
            switch (host.ToLowerInvariant())
            {
                case "search.aol.com":
                    return new AolEngine(url);
                case "ask.com": case "www.ask.com":
                    return new AskComEngine(url);
                case "duckduckgo.com": case "www.duckduckgo.com":
                    return new DuckDuckGoEngine(url);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The request line and header lines up to the empty line; null when the connection ends
        /// first.
        /// </summary>
        private static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int next;
            while ((next = stream.ReadByte()) != -1)
            {
                head.Append((char)next);
                if (next == '\n' && head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                    return head.ToString(0, head.Length - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
            }
            return null;
        }

        private static void Respond(Stream stream, string status, string headers, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] head = Latin1.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }
    }
}
