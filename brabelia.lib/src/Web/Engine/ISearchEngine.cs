namespace brabelia.lib.Web.Engine
{
    interface ISearchEngine
    {
        /// <summary>
        /// The search URL with the engine's safe search enforced.
        /// </summary>
        string ForceSafeSearch();
    }
}
