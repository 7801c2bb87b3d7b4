namespace brabelia.lib.Web.Engine
{
    class AolEngine : ISearchEngine
    {
        private readonly string _url;

        /// <summary>
        /// AOL search engine.
        /// </summary>
        /// <param name="url">URL to be parsed</param>
        public AolEngine(string url)
        {
            _url = url;
        }

        /// <summary>
        /// Attempts to enforce safe search.
        /// </summary>
        /// <returns>URL string with safe search enforced in the query.</returns>
        string ISearchEngine.ForceSafeSearch()
        {
            // Gives back the URL unchanged; no safe search parameter is added for this engine.
            return _url;
        }
    }
}
