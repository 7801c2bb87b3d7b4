using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using brabelia.lib.Client;

namespace brabelia.lib
{
    /// <summary>
    /// The program's settings. The token is the first line of config.x3w and of configbackup.x3w in
    /// the program's folder; ApiURL and ProxyPort come from appSettings.
    /// </summary>
    public class SettingsData
    {
        private static SettingsData instance;

        private static readonly string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory;

        private string _authToken;

        private SettingsData()
        {
            ApiURL = ConfigurationManager.AppSettings["ApiURL"] ?? "https://www.vendor.example";
            ProxyPort = Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"] ?? "8080");
            _authToken = ReadToken("config.x3w") ?? ReadToken("configbackup.x3w");
        }

        public static SettingsData Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SettingsData();
                }
                return instance;
            }
        }

        public string ApiURL { get; set; }

        public int ProxyPort { get; set; }

        /// <summary>
        /// Setting the token writes it to both files; null clears them.
        /// </summary>
        public string AuthToken
        {
            get { return _authToken; }
            set
            {
                _authToken = value;
                File.WriteAllText(Path.Combine(ProgramFolder, "config.x3w"), value ?? string.Empty);
                File.WriteAllText(Path.Combine(ProgramFolder, "configbackup.x3w"), value ?? string.Empty);
            }
        }

        public bool IsValidated
        {
            get { return !string.IsNullOrEmpty(_authToken); }
        }

        public bool BlockingEnabled { get; set; }

        public bool GettingStarted { get; set; }

        public bool DebugFlag1Enabled { get; set; }

        public bool DebugFlag2Enabled { get; set; }

        public bool DebugFlag3Enabled { get; set; }

        public string ProcessorId { get; set; }

        public string DeviceUserName { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SqlDomainTableName
        {
            get { return "domain_table"; }
        }

        public string SqlUserDomainTableName
        {
            get { return "user_domain_table"; }
        }

        /// <summary>
        /// The database file in the program's folder, made from the shipped schema when it does
        /// not exist yet.
        /// </summary>
        public string SqlDatabaseName
        {
            get
            {
                string path = Path.Combine(ProgramFolder, "brabelia.sqlite");
                if (!File.Exists(path))
                {
                    CreateDatabase(path);
                }
                return path;
            }
        }

        public string Version
        {
            get { return RunningProgram.GetName().Version.ToString(); }
        }

        public string ExeFileVersion
        {
            get { return RunningProgram.Location; }
        }

        private static Assembly RunningProgram
        {
            get { return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(); }
        }

        /// <summary>
        /// Takes BlockingEnabled from the server's settings; without an answer it stays as it is.
        /// </summary>
        public void UpdateSettings()
        {
            dynamic settings = ReadServerSettings();
            if (settings != null)
                BlockingEnabled = settings.blocking_enabled;
        }

        /// <summary>
        /// Takes GettingStarted, true once the user's checklist is complete, from the server.
        /// </summary>
        public void GettingStartedCheck()
        {
            dynamic settings = ReadServerSettings();
            if (settings != null)
                GettingStarted = settings.getting_started;
        }

        private dynamic ReadServerSettings()
        {
            var client = new X3ApiClient();
            return ApiController.ReadOk(client, client.GetSettings(AuthToken));
        }

        private static string ReadToken(string fileName)
        {
            string path = Path.Combine(ProgramFolder, fileName);
            if (!File.Exists(path))
                return null;
            using (var reader = new StreamReader(path))
            {
                string token = reader.ReadLine();
                return string.IsNullOrEmpty(token) ? null : token;
            }
        }

        /// <summary>
        /// Kept apart so that only a caller of SqlDatabaseName loads SQLite; the uninstaller never
        /// does.
        /// </summary>
        private static void CreateDatabase(string path)
        {
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(File.ReadAllText(Path.Combine(ProgramFolder, "schema.sql")), connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
