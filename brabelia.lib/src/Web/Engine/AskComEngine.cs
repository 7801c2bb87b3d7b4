using System;
using System.Text.RegularExpressions;

namespace brabelia.lib.Web.Engine
{
    class AskComEngine : ISearchEngine
    {
        private readonly string _url;

        /// <summary>
        /// Ask.com search engine.
        /// </summary>
        /// <param name="url">URL to be parsed</param>
        public AskComEngine(string url)
        {
            _url = url;
        }

        /// <summary>
        /// Attempts to enforce safe search.
        /// </summary>
        /// <returns>URL string with safe search enforced in the query.</returns>
        string ISearchEngine.ForceSafeSearch()
        {
            // Both patterns match the parameter after the question mark or an ampersand.
            Regex re_adt_on = new Regex("([?&])adt=1", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex re_adt_off = new Regex("[?&]adt=0", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            Match m_adt_on = re_adt_on.Match(_url);
            Match m_adt_off = re_adt_off.Match(_url);

            string fixedUrl = _url;

            // An existing adt=1 is turned into adt=0, and an existing adt=0 leaves the URL as it
            // is.
            if (m_adt_on.Success)
            {
                // if the url has an adt=1, then replace it with adt=0.
                fixedUrl = re_adt_on.Replace(_url, "$1adt=0");
            }
            else
            {
                // If neither pattern matches, adt=0 is appended, so the result always carries a
                // matching adt=0 segment.
                if (!m_adt_off.Success)
                {
                    // if the url doesn't have an adt=[01], then add it.
                    fixedUrl = String.Format("{0}&adt=0", _url);
                }
            }


            return fixedUrl;
        }
    }
}
