// Stand-in for the EasyHttp package, which is not served here: only the members that X3ApiClient
// calls, doing real HTTP with the framework's HttpWebRequest.
using System.IO;
using System.Net;
using System.Text;

namespace EasyHttp.Http
{
    public class HttpResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string RawText { get; set; }
    }

    public class HttpClient
    {
        public HttpResponse Get(string uri)
        {
            return Send("GET", uri, null, null);
        }

        public HttpResponse Post(string uri, string body, string contentType)
        {
            return Send("POST", uri, body, contentType);
        }

        public HttpResponse Put(string uri, string body, string contentType)
        {
            return Send("PUT", uri, body, contentType);
        }

        /// <summary>
        /// Any status is a response; null means no answer came (refused, time-out).
        /// </summary>
        private static HttpResponse Send(string method, string uri, string body, string contentType)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = method;
                request.Timeout = 15000;
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = contentType;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                try
                {
                    return Read((HttpWebResponse)request.GetResponse());
                }
                catch (WebException e) when (e.Response != null)
                {
                    return Read((HttpWebResponse)e.Response);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        private static HttpResponse Read(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new HttpResponse { StatusCode = response.StatusCode, RawText = reader.ReadToEnd() };
            }
        }
    }
}
