using System;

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
            // Appends kp=1 without checking for an existing kp, so a URL that already has one ends
            // up with both.
            return String.Format("{0}&kp=1", _url);
        }
    }
}
