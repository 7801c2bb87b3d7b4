using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using brabelia.lib;
using brabelia.lib.Web;
using Newtonsoft.Json.Linq;
using VendorApi;
using Xunit;

namespace BrabeLia.Tests
{
    /// <summary>
    /// The monitor as the browsers' proxy, in front of a small site of the test's own.
    /// </summary>
    public class MonitorServiceTests : IDisposable
    {
        private static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
        {
            { "/plain", "<html><body><p>Hello world</p></body></html>" },
            { "/low", "<html><body><p>One wumpus here.</p></body></html>" },
            { "/high", "<html><body><p>Wumpus!</p> <p>And another wumpus.</p></body></html>" },
            { "/mixed", "<html><body><p>A wumpus and a grelk.</p></body></html>" },
        };

        private readonly MonitorService monitor = new MonitorService();
        private readonly List<string> flagged = new List<string>();
        private readonly HttpListener site = new HttpListener();
        private readonly int sitePort = TestEnvironment.FreePort();
        private Server server;

        public MonitorServiceTests()
        {
            TestEnvironment.ResetDatabase();
            // The listener matches the Host header, so the site answers to both names.
            site.Prefixes.Add("http://127.0.0.1:" + sitePort + "/");
            site.Prefixes.Add("http://localhost:" + sitePort + "/");
            site.Start();
            new Thread(ServeSite) { IsBackground = true }.Start();
            // Each flagged page's URL is kept in order, so a test can check which pages were
            // reported and how often.
            monitor.AfterPornAccess += page =>
            {
                lock (flagged)
                {
                    flagged.Add(page.Url);
                }
            };
        }

        public void Dispose()
        {
            monitor.Stop();
            if (server != null)
            {
                server.Stop();
            }
            site.Close();
            // SettingsData.Instance is static and shared, so blocking is switched off again for
            // the next test.
            SettingsData.Instance.BlockingEnabled = false;
        }

        [Fact]
        public void ListedSiteIsRefusedWhileBlockingAndPassedOtherwiseReportedBothTimes()
        {
            StartMonitor(data => ((JArray)data["users"][0]["blacklist"]).Add("localhost"));
            string url = SiteUrl("localhost", "/plain");
            SettingsData.Instance.BlockingEnabled = true;
            Assert.StartsWith("HTTP/1.1 403 ", Get(url));
            SettingsData.Instance.BlockingEnabled = false;
            string answer = Get(url);
            // A passed page may come back as HTTP/1.0 or 1.1, so both are accepted; a refusal is
            // expected as 1.1.
            Assert.Matches(@"^HTTP/1\.[01] 200 ", answer);
            Assert.EndsWith(Pages["/plain"], answer);
            // The page counts as reported both when it is refused and when it is passed.
            Assert.Equal(new[] { url, url }, flagged);
        }

        [Fact]
        public void SearchUrlsAreRedirectedToTheirSafeSearchForm()
        {
            StartMonitor();
            string ask = Get("http://www.ask.com/web?q=test");
            Assert.StartsWith("HTTP/1.1 302 ", ask);
            // The safe-search parameter is expected after the existing query, and only the
            // redirect answer is read.
            Assert.Contains("\r\nLocation: http://www.ask.com/web?q=test&adt=0\r\n", ask);
            string duckDuckGo = Get("http://duckduckgo.com/?q=test");
            Assert.StartsWith("HTTP/1.1 302 ", duckDuckGo);
            Assert.Contains("\r\nLocation: http://duckduckgo.com/?q=test&kp=1\r\n", duckDuckGo);
        }

        [Fact]
        public void PageIsFlaggedWhenItsBadWordsReachTheThreshold()
        {
            StartContentCheck();
            // One wumpus scores 50, under the threshold, so the page passes and nothing is
            // flagged.
            Assert.Matches(@"^HTTP/1\.[01] 200 ", Get(SiteUrl("127.0.0.1", "/low")));
            Assert.Empty(flagged);
            // Two occurrences of a word scoring 50, one of them capitalised, make exactly 100.
            string high = SiteUrl("127.0.0.1", "/high");
            Assert.StartsWith("HTTP/1.1 403 ", Get(high));
            Assert.Equal(new[] { high }, flagged);
        }

        [Fact]
        public void ResetContentCheckerTakesUpNewBadWords()
        {
            StartContentCheck();
            string url = SiteUrl("127.0.0.1", "/mixed");
            // Wumpus alone scores 50; once grelk adds another 50, the page reaches 100 and is
            // refused.
            Assert.Matches(@"^HTTP/1\.[01] 200 ", Get(url));
            AddBadWord("grelk", 50);
            Assert.StartsWith("HTTP/1.1 403 ", Get(url));
            Assert.Equal(new[] { url }, flagged);
        }

        [Fact]
        public void ServiceControllerStartsTheMonitorOnceItsPortIsFree()
        {
            SettingsData.Instance.ProxyPort = TestEnvironment.FreePort();
            var taken = new TcpListener(IPAddress.Loopback, SettingsData.Instance.ProxyPort);
            taken.Start();
            // Another listener holds the port, so this call must return without throwing.
            ServiceController.StartMonitor();
            taken.Stop();
            ServiceController.StartMonitor();
            try
            {
                // Connecting throws if nothing listens, so the test fails unless the second call
                // started the monitor.
                new TcpClient("127.0.0.1", SettingsData.Instance.ProxyPort).Close();
            }
            finally
            {
                ServiceController.StopMonitor();
            }
        }

        /// <summary>
        /// The replacement server, signed in, and the monitor on a free port.
        /// </summary>
        private void StartMonitor(Action<JObject> change = null)
        {
            server = TestEnvironment.StartServer(change);
            Assert.True(new ApiController().Login("parent@example.com", "secret1"));
            SettingsData.Instance.ProxyPort = TestEnvironment.FreePort();
            monitor.Start();
        }

        /// <summary>
        /// The monitor with one bad word scoring 50 and blocking on; the site stays unlisted when
        /// reached as 127.0.0.1.
        /// </summary>
        private void StartContentCheck()
        {
            StartMonitor();
            AddBadWord("wumpus", 50);
            SettingsData.Instance.BlockingEnabled = true;
        }

        private void AddBadWord(string word, int score)
        {
            TestEnvironment.Scalar("INSERT INTO badword_table (bad_word, score) VALUES (@p0, @p1)", word, score);
            // The checker is reset after each insert; ResetContentCheckerTakesUpNewBadWords relies
            // on this to pick up the new row.
            monitor.ResetContentChecker();
        }

        private string SiteUrl(string host, string path)
        {
            return "http://" + host + ":" + sitePort + path;
        }

        /// <summary>
        /// A proxy request on a raw connection, so that nothing bypasses the proxy for loopback;
        /// returns the whole answer.
        /// </summary>
        private static string Get(string url)
        {
            // ReadToEnd returns only when the connection closes, so each answer must end the
            // connection; the 20-second time-out makes a stalled read fail instead of hang.
            using (var client = new TcpClient("127.0.0.1", SettingsData.Instance.ProxyPort) { ReceiveTimeout = 20000 })
            {
                NetworkStream stream = client.GetStream();
                // This is the proxy form: the absolute URL goes in the request line, and Authority
                // keeps the port in Host.
                byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        private void ServeSite()
        {
            // The loop ends when Dispose closes the listener and GetContext throws.
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = site.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string page;
                // An unknown path gets an empty body with a 404.
                byte[] body = Encoding.UTF8.GetBytes(Pages.TryGetValue(context.Request.Url.AbsolutePath, out page) ? page : string.Empty);
                context.Response.StatusCode = page == null ? 404 : 200;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
