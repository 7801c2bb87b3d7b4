using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using brabelia.lib;
using Newtonsoft.Json.Linq;
using VendorApi;
using Xunit;

namespace BrabeLia.Tests
{
    /// <summary>
    /// The replacement server on a free port, and the program folder's database, for the tests.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the server on the shipped data, changed first where a test needs it, and points
        /// SettingsData at it.
        /// </summary>
        public static Server StartServer(Action<JObject> change = null)
        {
            string dataFile = Path.Combine(Folder, "data.json");
            if (change != null)
            {
                JObject data = JObject.Parse(File.ReadAllText(dataFile));
                change(data);
                dataFile = Path.GetTempFileName();
                File.WriteAllText(dataFile, data.ToString());
            }
            var server = new Server(dataFile);
            int port = FreePort();
            server.Start(port);
            SettingsData.Instance.ApiURL = "http://127.0.0.1:" + port;
            return server;
        }

        /// <summary>
        /// Points SettingsData at a port where nothing listens.
        /// </summary>
        public static void ServerDown()
        {
            SettingsData.Instance.ApiURL = "http://127.0.0.1:" + FreePort();
        }

        /// <summary>
        /// Makes the database anew from the schema.
        /// </summary>
        public static void ResetDatabase()
        {
            File.Delete(Path.Combine(Folder, "brabelia.sqlite"));
            Assert.True(File.Exists(SettingsData.Instance.SqlDatabaseName));
        }

        /// <summary>
        /// Runs one statement on the database; values bind to @p0, @p1 and so on.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + SettingsData.Instance.SqlDatabaseName + ";Version=3;"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
