/*
 * Keeps the local SQLite table user_domain_table in step with the user's blacklist and whitelist,
 * which it fetches through X3ApiClient. SynchronizeUserList runs the sync in three steps, and each
 * step runs only if the one before it succeeded: fetch the remote entries and reduce them to a set
 * of domains, delete the list's existing rows, then insert the set. Each database step opens its
 * own connection and commits its own transaction, so the delete is already committed when the
 * inserts start. Inserted rows carry source 1 and expire three months ahead.
 * ClearExpiredUserDomains separately purges expired rows with source 0, and all failures go only
 * to debug output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Data.SQLite;

using EasyHttp.Http;

namespace brabelia.lib.Client
{
    public class BlacklistManager
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static BlacklistManager instance;

        /// <summary>
        /// Built once in the constructor, so the database named in SettingsData at that moment is
        /// used for the life of the instance, even if the setting changes later.
        /// </summary>
        private readonly String _connectionString;

        private BlacklistManager()
        {
            // A SqlDatabaseName of "data.db", for example, gives "Data Source=data.db;Version=3;".
            _connectionString = String.Format("Data Source={0};Version=3;", SettingsData.Instance.SqlDatabaseName);
        }

        public static BlacklistManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BlacklistManager();
                }
                return instance;
            }
        }


        /// <summary>
        /// Fixes blackListed at 1, so only the blacklist rows are replaced.
        /// </summary>
        public void Synchronize(bool fromsync)
        {
            SynchronizeUserList(fromsync, 1);
        }

        /// <summary>
        /// Replaces the user's rows of one list, blackListed 1 for the blacklist and 0 for the
        /// whitelist, which WhitelistManager syncs through here. fromsync is passed on as
        /// ClearBlackUserDomains' frombutton flag. Nothing reports the final result to the caller.
        /// </summary>
        internal void SynchronizeUserList(bool fromsync, int blackListed)
        {
            
            // The HashSet collapses duplicates, so a domain reached from several URLs is inserted
            // only once.
            HashSet<String> blacklistUserDomains = new HashSet<string>();

            bool bSuccessValue = GetUserDefinedBlacklistsEx(blacklistUserDomains, blackListed);
            if (bSuccessValue)
            {
                // An empty remote list stops here, so the existing rows stay instead of being
                // cleared to nothing.
                if(blacklistUserDomains.Count > 0)
                {
                    // The delete runs only when the fetch succeeded, and the load runs only when
                    // the delete succeeded.
                    bSuccessValue = ClearBlackUserDomains(fromsync, blackListed);
                    if (bSuccessValue)
                    {
                        bSuccessValue = LoadBlackUserDomains(blacklistUserDomains, blackListed);
                    }
                }
            }
        }
        
        /// <summary>
        /// Removes rows with source 0 whose expiration has passed, in one transaction on a fresh
        /// connection. It returns nothing and reports errors only to debug output.
        /// </summary>
        public void ClearExpiredUserDomains()
        {
            SQLiteCommand command = null;
            SQLiteCommand sqlCommand = null;

            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    sqlCommand = new SQLiteCommand(connection);    
                    SQLiteTransaction transaction = connection.BeginTransaction();
                    sqlCommand.Transaction = transaction;

                    string tableName = "user_domain_table";

                    try
                    {
                        // Only source 0 rows expire here. The comparison is textual, against
                        // DateTime.Now in the sortable format "s" that BuildDomainInsertStatementEx
                        // stores expiration_date in, so it follows the calendar.
                        var sqlString = "DELETE FROM " + tableName + " WHERE source=0 and expiration_date < @now";
                        sqlCommand.CommandText = sqlString;
                        sqlCommand.Parameters.AddWithValue("@now", DateTime.Now.ToString("s"));
                        sqlCommand.ExecuteNonQuery();
                    }
                    catch (SQLiteException e)
                    {
                        Debug.WriteLine("SQLiteException" + e);
                    }

                    // The commit runs whether or not the DELETE threw, because the inner catch
                    // swallows the exception.
                    transaction.Commit();
                    command = new SQLiteCommand(connection);
                    command.CommandText = "SELECT COUNT(*) FROM " + tableName;
                    int count = Convert.ToInt32(command.ExecuteScalar());
                    
                }
                catch (SQLiteException e)
                {
                    Debug.WriteLine("SQLiteException" + e);
                }
                finally
                {
                    if(connection != null) connection.Dispose();
                    if (sqlCommand != null) sqlCommand.Dispose();
                    if (command != null) command.Dispose();
                }
            }
        }

        

        /// <summary>
        /// Fills blacklistUserDomains in place. It returns true only when a response arrived, the
        /// response parsed to non-null JSON and every item was read. A null response or null JSON
        /// gives false, while a parsed array with no usable entries gives true with an empty set.
        /// </summary>
        private bool GetUserDefinedBlacklistsEx(HashSet<string> blacklistUserDomains, int blackListed)
        {
            bool bSuccessValue = false;

            X3ApiClient client = new X3ApiClient();
            // A value of 1 asks for blacklists, and any other value asks for whitelists.
            var response = blackListed == 1 ? client.GetUserBlacklists() : client.GetUserWhitelists();
            if (response == null) return false;            
            dynamic jsonData = client.ReadJson(response);

            if (jsonData != null)
            {
                try
                {
                    // jsonData is dynamic, so each item is expected to expose a url member. An
                    // item without one throws and is handled by the catch below.
                    foreach (var item in jsonData)
                    {
                        // Each URL is reduced to a domain string, and entries that reduce to null
                        // or empty are dropped without notice.
                        String url = new Web.UrlDomainExtractor().ExtractDomainString(item.url.ToString());
                        if (url != null && url.Length > 0)
                        {
                            blacklistUserDomains.Add(url);
                        }
                    }
                }
                catch(Exception e)
                {
                    // A failure on one item stops the loop and returns false, so Synchronize leaves
                    // the table as it is rather than replace it with a partial list.
                    Debug.WriteLine("get error" + e);
                    return false;
                }
                bSuccessValue = true;
            }
                
            return bSuccessValue;
        }

        /// <summary>
        /// Returns false if the DELETE threw, or if opening the connection or starting the
        /// transaction threw. SynchronizeUserList then skips the load.
        /// </summary>
        private bool ClearBlackUserDomains(bool frombutton, int blackListed)
        {
            bool bSuccessValue = true;
            SQLiteCommand command = null;
            SQLiteCommand sqlCommand = null;

            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction transaction = connection.BeginTransaction();
                    sqlCommand.Transaction = transaction;

                    string tableName = "user_domain_table";

                    try
                    {
                        // When true, every row of the list is removed whatever its source. When
                        // false, only its rows with source 1, the ones this class inserts, are
                        // removed.
                        sqlCommand.Parameters.AddWithValue("@blackListed", blackListed);
                        if(frombutton)
                        { 
                            var sqlString = "DELETE FROM " + tableName + " WHERE black_listed=@blackListed ";
                            sqlCommand.CommandText = sqlString;
                            sqlCommand.ExecuteNonQuery();
                        }
                        else
                        {
                            var sqlString = "DELETE FROM " + tableName + " WHERE black_listed=@blackListed and source=1";
                            sqlCommand.CommandText = sqlString;
                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                    catch (SQLiteException e)
                    {
                        Debug.WriteLine("SQLiteException" + e);
                        bSuccessValue = false;
                    }

                    // As in ClearExpiredUserDomains, the commit runs even after a failed DELETE,
                    // whose failure is carried only in bSuccessValue.
                    transaction.Commit();
                    command = new SQLiteCommand(connection);
                    command.CommandText = "SELECT COUNT(*) FROM " + tableName;
                    int count = Convert.ToInt32(command.ExecuteScalar());
                }
                catch (SQLiteException e)
                {
                    Debug.WriteLine("SQLiteException" + e);
                    bSuccessValue = false;
                }
                finally
                {
                    if (connection != null) connection.Dispose();
                    if (sqlCommand != null) sqlCommand.Dispose();
                    if (command != null) command.Dispose();
                }
            }
            
            return bSuccessValue;

        }

        /// <summary>
        /// Inserts every domain into the given list in a single transaction. It reuses one command,
        /// whose text and parameters BuildDomainInsertStatementEx resets for each domain. A failing
        /// insert marks the result false, but the loop goes on and the inserts that succeeded are
        /// committed.
        /// </summary>
        private bool LoadBlackUserDomains(HashSet<string> domains, int blackListed)
        {
            bool bSuccessValue = true;
            SQLiteCommand command = null;
            SQLiteCommand sqlCommand = null;

            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction transaction = connection.BeginTransaction();
                    sqlCommand.Transaction = transaction;

                    foreach (string domain in domains)
                    {
                        try
                        {
                            // INSERT OR IGNORE makes SQLite skip a row that would break a table
                            // constraint instead of raising an error, so such a row neither throws
                            // nor changes bSuccessValue.
                            sqlCommand.CommandText = BuildDomainInsertStatementEx(sqlCommand, domain, blackListed);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException e)
                        {
                            Debug.WriteLine("SQLiteException" + e);
                            bSuccessValue = false;
                        }
                    }

                    transaction.Commit();
                    command = new SQLiteCommand(connection);

                    command.CommandText = "SELECT COUNT(*) FROM user_domain_table";
                    int count = Convert.ToInt32(command.ExecuteScalar());
                }
                catch (SQLiteException e)
                {
                    Debug.WriteLine("SQLiteException" + e);
                    bSuccessValue = false;
                }
                finally
                {
                    if (connection != null) connection.Dispose();
                    if (sqlCommand != null) sqlCommand.Dispose();
                    if (command != null) command.Dispose();
                }
            }

            return bSuccessValue;
        }

        /// <summary>
        /// Builds the INSERT text and binds its parameters on the passed command. The parameters
        /// are cleared first because LoadBlackUserDomains reuses one command for every domain.
        /// source is always written as 1. The expiration is three months after now, so a row built
        /// on 15 January expires on 15 April. It is stored in the sortable format "s".
        /// </summary>
        private String BuildDomainInsertStatementEx(SQLiteCommand command, string domain, int blackListed)
        {
            // The suffix is the text after the last dot, so "mail.example.com" gives suffix "com"
            // and first_letter "ma". A domain with no dot uses the whole domain as its suffix.
            String[] suffixParts = domain.Split(new char[] { '.' });
            String suffix = suffixParts[suffixParts.Length - 1];
            // Takes the first two characters, or the whole of a one-character domain.
            String firstLetter = domain.Substring(0, Math.Min(2, domain.Length));
            var today = DateTime.Now;

            command.Parameters.Clear();
            command.Parameters.AddWithValue("@domain", domain);
            command.Parameters.AddWithValue("@suffix", suffix);
            command.Parameters.AddWithValue("@firstLetter", firstLetter);
            // AddMonths keeps the day of the month where it can and otherwise uses the month's
            // last day, so 30 November plus three months gives 28 or 29 February.
            command.Parameters.AddWithValue("@expirationDate", today.AddMonths(3).ToString("s"));
            
            StringBuilder valuesBuild = new StringBuilder();
            valuesBuild.AppendFormat("INSERT OR IGNORE INTO user_domain_table (domain, suffix, first_letter, black_listed,source,expiration_date)");
            // blackListed is written into the SQL text as a number rather than bound as a
            // parameter, and source is the literal 1.
            valuesBuild.AppendFormat("VALUES (@domain, @suffix, @firstLetter, {0},{1},@expirationDate)", blackListed, 1);
            return valuesBuild.ToString();

        }

    }    
}
