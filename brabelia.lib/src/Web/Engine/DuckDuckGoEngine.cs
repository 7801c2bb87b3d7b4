using System;
using System.Text.RegularExpressions;

namespace brabelia.lib.Web.Engine
{
    class DuckDuckGoEngine : ISearchEngine
    {
        private string _url;

        public DuckDuckGoEngine(string url)
        {
            _url = url;
        }

        public string ForceSafeSearch()
        {
            // An existing kp=1 is left as it is, so the monitor does not redirect a safe URL again.
            if (Regex.IsMatch(_url, "[?&]kp=1(&|$)", RegexOptions.IgnoreCase))
                return _url;
            // Any other kp value, such as safe search off, is turned into kp=1.
            if (Regex.IsMatch(_url, "[?&]kp=", RegexOptions.IgnoreCase))
                return Regex.Replace(_url, "([?&])kp=[^&]*", "$1kp=1", RegexOptions.IgnoreCase);
            return String.Format("{0}&kp=1", _url);
        }
    }
}
