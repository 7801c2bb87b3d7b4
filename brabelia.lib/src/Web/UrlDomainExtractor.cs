using System;

namespace brabelia.lib.Web
{
    public class UrlDomainExtractor
    {
        /// <summary>
        /// The lower-case host of a URL given with or without a scheme, without a leading "www.";
        /// null where there is no host.
        /// </summary>
        public string ExtractDomainString(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Contains("://") ? url : "http://" + url, UriKind.Absolute, out uri) || uri.Host.Length == 0)
                return null;
            string host = uri.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }
    }
}
