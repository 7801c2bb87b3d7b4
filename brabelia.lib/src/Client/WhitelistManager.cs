namespace brabelia.lib.Client
{
    /// <summary>
    /// Keeps the user's whitelisted rows of user_domain_table in step with the server's list, the
    /// same way BlacklistManager keeps the blacklisted ones.
    /// </summary>
    public class WhitelistManager
    {
        private static WhitelistManager instance;

        private WhitelistManager()
        {
        }

        public static WhitelistManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WhitelistManager();
                }
                return instance;
            }
        }

        public void Synchronize(bool fromsync)
        {
            BlacklistManager.Instance.SynchronizeUserList(fromsync, 0);
        }
    }
}
