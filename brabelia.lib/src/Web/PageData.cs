namespace brabelia.lib.Web
{
    /// <summary>
    /// The page that a monitor event is about.
    /// </summary>
    public class PageData
    {
        public PageData(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }
}
