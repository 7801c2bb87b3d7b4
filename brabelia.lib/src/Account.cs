namespace brabelia.lib
{
    /// <summary>
    /// The signed-in user's account, as ApiController last read it from the server.
    /// </summary>
    public class Account
    {
        private static Account instance;

        public static Account Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Account();
                }
                return instance;
            }
        }

        public string FName { get; set; }

        public string LName { get; set; }

        public string Email { get; set; }

        public bool PremiumMember { get; set; }
    }
}
