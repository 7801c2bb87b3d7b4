/*
 * Brings a local SQLite database of domain, bad-word and suffix tables up to date with a remote
 * change feed and reports which tables changed. Synchronize opens a connection, reads the local
 * version number, asks GetDatabaseChanges for everything newer, and records the new version first.
 * It then passes each table's change lists to the matching Load or Remove helper on that same
 * connection and ORs one bit per touched table into the returned mask. Each helper runs its
 * statements inside one transaction, logs and skips statements that fail, and counts rows before
 * and after to report how many actually changed. Callers reach the class only through the lazily
 * created singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using EasyHttp.Http;
using HtmlAgilityPack;
using System.Data.SQLite;
using brabelia.lib;
using brabelia.lib.Client;

namespace brabelia.lib.Client
{
    /// <summary>
    /// Single shared manager; the constructor is private, so instances come only from the Instance
    /// property.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Created on first access to Instance and kept for the life of the process.
        /// </summary>
        private static DatabaseManager instance;
        /// <summary>
        /// Fixed at construction, so a later change to the configured database name is not seen by
        /// an existing instance.
        /// </summary>
        readonly string _connectionString;
        /// <summary>
        /// Replaced with a new connection at the start of each Synchronize call and disposed at its
        /// end; the helper methods use the connection passed to them, not this field.
        /// </summary>
        SQLiteConnection _connection;

        private DatabaseManager()
        {
            // The database file name is read from the settings singleton once, when the manager is
            // first built.
            _connectionString = String.Format("Data Source={0};Version=3;", SettingsData.Instance.SqlDatabaseName);
        }

        public static DatabaseManager Instance
        {
            get
            {
                // No locking here: the first caller that finds the field null builds the instance.
                if (instance == null)
                {
                    instance = new DatabaseManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Values are distinct powers of two so they can be ORed together; for example
        /// DOMAIN_CHANGES | SUFFIX_CHANGES gives 5.
        /// </summary>
        public enum DatabaseChangeBitMask
        {
            NO_CHANGES = 0,
            DOMAIN_CHANGES = 1,
            BADWORD_CHANGES = 2,
            SUFFIX_CHANGES = 4,
            // The content checker reads the bad words.
            CONTENTCHECKER_DATABASE_CHANGE = BADWORD_CHANGES,
            // No change set carries browsers, so Synchronize never sets this bit.
            BROWSERS_CHANGED = 8
        }

        /// <summary>
        /// Determine if any changes are required and if so make necessary updates
        /// </summary>
        public DatabaseChangeBitMask Synchronize()
        {
            // Stays NO_CHANGES unless a table section below finds a non-empty change list.
            var changeMask = DatabaseChangeBitMask.NO_CHANGES;
            // A new connection is opened on every call and disposed before returning, also when
            // the request or its reply throws.
            _connection = new SQLiteConnection(_connectionString);
            try
            {
                _connection.Open();
                var tablename = "version_table";
                // Returns -1 when the version table is missing or has no 'database' row, which
                // stops synchronization below.
                var localVersion = getVersionNumber(tablename, _connection);
                // Without a known local version there is no base to ask the remote side for
                // changes, so nothing is done.
                if (localVersion >= 0)
                {
                    // Filled in by GetDatabaseChanges only when the remote reply parses; otherwise
                    // its lists are never read.
                    var dcc = new DatabaseChangeContainer();
                    var remoteVersion = GetDatabaseChanges(localVersion, dcc);
                    // A failed or empty reply gives -1, and an equal version means nothing new, so
                    // both cases leave the database untouched.
                    if (remoteVersion >= 0 && remoteVersion > localVersion)
                    {
                        tablename = "version_table";
                        // The new version is written before any table change is applied, each step
                        // in its own transaction. update is true because the 'database' row
                        // exists: a non-negative local version could only have been read from it.
                        setVersionNumber(tablename, _connection, remoteVersion, true);

                        //Process entry changes
                        var dtc = dcc.domain_table_changes;
                        // The same table name is used for the row counts in the helpers; domain
                        // inserts themselves always target domain_table.
                        tablename = "domain_table";
                        if (dtc.additions.Count > 0)
                        {
                            LoadDomainTableAdditions(tablename, _connection, dtc.additions);
                            // The bit is set because the list was non-empty, whatever count the
                            // helper returns, so it means "changes were sent", not "rows changed".
                            changeMask |= DatabaseChangeBitMask.DOMAIN_CHANGES;
                        }
                        if (dtc.deletions.Count > 0)
                        {
                            RemoveDomainTableDeletions(tablename, _connection, dtc.deletions);
                            changeMask |= DatabaseChangeBitMask.DOMAIN_CHANGES;
                        }

                        // Additions run before deletions and updates, so an update in the same
                        // batch can apply to a word added just before it.
                        var btc = dcc.badword_table_changes;
                        tablename = "badword_table";
                        if (btc.additions.Count > 0)
                        {
                            LoadBadwordTableAdditions(tablename, _connection, btc.additions);
                            changeMask |= DatabaseChangeBitMask.BADWORD_CHANGES;
                        }
                        if (btc.deletions.Count > 0)
                        {
                            RemoveBadwordTableDeletions(tablename, _connection, btc.deletions);
                            changeMask |= DatabaseChangeBitMask.BADWORD_CHANGES;
                        }
                        // Only bad words carry updates; domain and suffix changes are only
                        // additions and deletions.
                        if (btc.updates.Count > 0)
                        {
                            LoadBadwordTableUpdates(tablename, _connection, btc.updates);
                            changeMask |= DatabaseChangeBitMask.BADWORD_CHANGES;
                        }

                        // Suffix changes are applied last and set SUFFIX_CHANGES under the same
                        // rule as the other tables.
                        var stc = dcc.suffix_table_changes;
                        tablename = "suffix_table";
                        if (stc.additions.Count > 0)
                        {
                            LoadSuffixTableAdditions(tablename, _connection, stc.additions);
                            changeMask |= DatabaseChangeBitMask.SUFFIX_CHANGES;
                        }
                        if (stc.deletions.Count > 0)
                        {
                            RemoveSuffixTableDeletions(tablename, _connection, stc.deletions);
                            changeMask |= DatabaseChangeBitMask.SUFFIX_CHANGES;
                        }
                    }
                }
            }
            finally
            {
                // Disposing in finally closes the connection even when the API call, the JSON
                // parsing or a helper throws something other than a SQLiteException.
                _connection.Dispose();
            }
            // For example, a reply with two domain additions and one bad-word update returns
            // DOMAIN_CHANGES | BADWORD_CHANGES, which is 3.
            return changeMask;
        }

        /// <summary>
        /// Retrieve the changes made to the remote database since the given version
        /// </summary>
        private int GetDatabaseChanges(int version, DatabaseChangeContainer dcc)
        {
            // Returned unchanged when the reply cannot be parsed, which Synchronize reads as "no
            // newer version".
            int remoteVersion = -1;
            // A new API client is made on each call; the request asks for changes made after the
            // given version.
            X3ApiClient api = new X3ApiClient();
            var response = api.GetDatabaseChanges(version);
            // The parsed JSON is read through dynamic member access, so the field names below must
            // match the reply's keys exactly.
            dynamic jsonData = api.ReadJson(response);
            // On a null parse result, dcc keeps whatever lists it was built with and -1 is
            // returned.
            if (jsonData != null)
            {
                // Expected shape: version, plus domain_table_changes, badword_table_changes and
                // suffix_table_changes objects, each holding arrays of entries.
                remoteVersion = jsonData.version;

                //Handle changes to the DOMAIN path
                var domain_table_changes = new DomainTableChangeContainer();
                // Each JSON item is copied field by field into a typed entry so the table helpers
                // can work without dynamic.
                foreach (var jAddition in jsonData.domain_table_changes.additions)
                {
                    var entry = new DomainEntry();
                    entry.domain = jAddition.domain;
                    entry.suffix = jAddition.suffix;
                    entry.first_letter = jAddition.first_letter;
                    entry.black_listed = jAddition.black_listed;
                    domain_table_changes.additions.Add(entry);
                }
                // Deletions carry all four fields, but RemoveDomainTableDeletions matches rows on
                // domain alone.
                foreach (var jDeletion in jsonData.domain_table_changes.deletions)
                {
                    var entry = new DomainEntry();
                    entry.domain = jDeletion.domain;
                    entry.suffix = jDeletion.suffix;
                    entry.first_letter = jDeletion.first_letter;
                    entry.black_listed = jDeletion.black_listed;
                    domain_table_changes.deletions.Add(entry);
                }
                
                //Handle changes to the BADWORD path
                var badword_table_changes = new BadwordTableChangeContainer();
                // Bad-word entries are a word plus an integer score; the same copying is used for
                // additions, deletions and updates.
                foreach (var jAddition in jsonData.badword_table_changes.additions)
                {
                    var entry = new BadwordEntry();
                    entry.bad_word = jAddition.bad_word;
                    entry.score = jAddition.score;
                    badword_table_changes.additions.Add(entry);
                }
                foreach (var jDeletion in jsonData.badword_table_changes.deletions)
                {
                    var entry = new BadwordEntry();
                    entry.bad_word = jDeletion.bad_word;
                    entry.score = jDeletion.score;
                    badword_table_changes.deletions.Add(entry);
                }
                // Updates are matched on bad_word in LoadBadwordTableUpdates, so in effect only
                // the score changes.
                foreach (var jUpdate in jsonData.badword_table_changes.updates)
                {
                    var entry = new BadwordEntry();
                    entry.bad_word = jUpdate.bad_word;
                    entry.score = jUpdate.score;
                    badword_table_changes.updates.Add(entry);
                }
                
                //Handle changes to the SUFFIX path
                var suffix_table_changes = new SuffixTableChangeContainer();
                // Suffix entries hold just the suffix text, which is also the key used for
                // deletion.
                foreach (var jAddition in jsonData.suffix_table_changes.additions)
                {
                    var entry = new SuffixEntry();
                    entry.suffix = jAddition.suffix;
                    suffix_table_changes.additions.Add(entry);
                }
                foreach (var jDeletion in jsonData.suffix_table_changes.deletions)
                {
                    var entry = new SuffixEntry();
                    entry.suffix = jDeletion.suffix;
                    suffix_table_changes.deletions.Add(entry);
                }
                // The containers are attached only after all three sections have been parsed, so
                // dcc never holds a partly filled set from this call.
                dcc.domain_table_changes = domain_table_changes;
                dcc.badword_table_changes = badword_table_changes;
                dcc.suffix_table_changes = suffix_table_changes;
            }
            return remoteVersion;
        }

        /// <summary>
        /// Returns the number version number for the local database.
        /// </summary>
        /// <param name="connection">SQL Connection</param> 
        /// <returns>Version number for local table or -1 if no entry exists for the database </returns>
        public int getVersionNumber(string tablename, SQLiteConnection connection)
        {
            // Stays -1 if the connection is null, the table is missing or no matching row exists.
            int ret = -1;
            if (connection != null)
            {
                try
                {
                    string item = "database";
                    // The version is kept as a row keyed by item = 'database' in the given table.
                    string sql = "SELECT item, version FROM " + tablename + " WHERE item='"+ item + "'";
                    SQLiteCommand command = new SQLiteCommand(sql, connection);
                    SQLiteDataReader reader = command.ExecuteReader();

                    if (reader.HasRows)
                    {
                        // If several rows match, each one overwrites ret, so the last row read
                        // wins.
                        while (reader.Read())
                        {
                            // The value goes through ToString before conversion, so a version
                            // stored as text or as an integer both give an int.
                            ret = Convert.ToInt32(reader["version"].ToString());
                        }
                    }
                    // The reader is closed before the command is disposed, which frees the
                    // connection for the writes that follow in Synchronize.
                    reader.Close();
                    command.Dispose();
                }
                catch (SQLiteException)
                {
                    //SQLite error will occur if no table exists, in which case -1 is returned
                }
            }
            return ret;
        }

        /// <summary>
        /// Updates or inserts the cross-reference data with the current (to become) database version
        /// </summary>
        public bool setVersionNumber(string tablename, SQLiteConnection connection, int nextVersion, bool update)
        {
            // Stays false only if the connection is null or starting or committing the transaction
            // throws.
            bool ret = false;
            if (connection != null)
            {
                try
                {
                    var sqlCommand = new SQLiteCommand(connection);
                    // The single statement runs in its own transaction, committed below.
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    try
                    {
                        string item = "database";
                        // update chooses between changing the existing 'database' row and creating
                        // it; Synchronize always passes true.
                        if (update)
                        {
                            // An UPDATE that matches no row affects zero rows and raises no
                            // exception, so the method still returns true.
                            sqlCommand.CommandText = "UPDATE " + tablename + " SET version = '" + nextVersion + "' WHERE item = '" + item + "'";
                        }
                        else
                        {
                            sqlCommand.CommandText = "INSERT INTO " + tablename + " (item, version)VALUES ('" + item + "', '" + nextVersion + "')";
                        }
                        // The version number is written into the SQL text as a quoted literal
                        // rather than as a parameter.
                        sqlCommand.ExecuteNonQuery();
                    }
                    catch (SQLiteException err)
                    {
                        // A failure of the statement itself is only logged; execution carries on
                        // to the commit below.
                        Debug.WriteLine("SQLiteException" + err);
                    }

                    trans.Commit();
                    // Set once Commit returns, so true means the transaction committed, not that a
                    // row was changed.
                    ret = true;
                }
                catch (SQLiteException err)
                {
                    // Reached when opening or committing the transaction fails; ret stays false.
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return ret;
        }

        /// <summary>
        /// Inserts domain entries in one transaction and returns how many rows the table gained, or
        /// 0 on null arguments, an empty list or an error around the batch.
        /// </summary>
        public int LoadDomainTableAdditions(string tablename, SQLiteConnection connection, List<DomainEntry> domainAdditions)
        {
            int totalEntries = 0;
            // A null argument returns 0 with no database access.
            if (tablename == null || connection == null || domainAdditions == null)
            {
                return totalEntries;
            }
            int totalAdded = 0;
            int totalToAdd = domainAdditions.Count;
            int counter = 0;
            // An empty list also returns 0 and runs no query at all.
            if (domainAdditions.Count > 0)
            {
                try
                {
                    SQLiteCommand cmd = new SQLiteCommand(connection);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    // Row count before the batch; the difference from the count afterwards gives
                    // the rows actually inserted.
                    int count_initial = Convert.ToInt32(cmd.ExecuteScalar());

                    SQLiteCommand sqlCommand = new SQLiteCommand(connection);
                    // One transaction for the whole list, so all the successful inserts are
                    // committed together.
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in domainAdditions)
                    {
                        counter++;
                        // A progress dot goes to the console every 25,000 entries.
                        if (counter % 25000 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            // The statement always inserts into domain_table, whatever tablename
                            // is; the row counts use tablename, so they show the inserts only when
                            // it is domain_table.
                            sqlCommand.CommandText = BuildDomainInsertStatement(entry);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException err)
                        {
                            // A failing insert is logged and skipped; the remaining entries still
                            // run in the same transaction.
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    var cmd2 = new SQLiteCommand(connection);
                    cmd2.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_post = Convert.ToInt32(cmd2.ExecuteScalar());
                    // For example, 10 entries with 2 failing inserts on a table of 100 rows gives
                    // 108 afterwards, so totalAdded is 8.
                    totalAdded = count_post - count_initial;
                    // Logged only when every attempted entry produced exactly one new row.
                    if (counter == totalAdded)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalAdded);

                    // In the example above, this logs 10 attempted and 8 entered, and 8 is
                    // returned.
                    if (totalAdded != totalToAdd)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToAdd + " Total Entries: " + totalAdded);

                    totalEntries = totalAdded;
                }
                catch (SQLiteException err)
                {
                    // An error in the counts, the transaction or the commit lands here, and 0 is
                    // returned.
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return totalEntries;
        }

        /// <summary>
        /// Deletes domain rows by domain name in one transaction and returns how many rows the
        /// table lost.
        /// </summary>
        public int RemoveDomainTableDeletions(string tablename, SQLiteConnection connection, List<DomainEntry> domainDeletions)
        {
            int totalEntries = 0;
            if (tablename == null || connection == null || domainDeletions == null)
            {
                return totalEntries;
            }
            int totalRemoved = 0;
            int totalToRemove = domainDeletions.Count;
            int counter = 0;
            if (domainDeletions.Count > 0)
            {
                try
                {

                    var cmd = new SQLiteCommand(connection);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_initial = Convert.ToInt32(cmd.ExecuteScalar());

                    var sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in domainDeletions)
                    {
                        counter++;
                        // A progress dot every 100,000 entries.
                        if (counter % 100000 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            // Every row with this domain is removed, whatever its suffix or other
                            // fields, so one entry can remove several rows and the total can
                            // exceed the list length.
                            var query = "DELETE FROM " + tablename + " WHERE domain=@domain";
                            sqlCommand.CommandText = query;
                            // The same command object is reused for each entry, so the previous
                            // entry's parameter is cleared before a new one is bound.
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@domain", entry.domain);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException err)
                        {
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    var cmd2 = new SQLiteCommand(connection);
                    cmd2.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_post = Convert.ToInt32(cmd2.ExecuteScalar());
                    // Rows removed equals the count before minus the count after; entries matching
                    // no row add nothing.
                    totalRemoved = count_initial - count_post;
                    if (counter == totalRemoved)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalRemoved);

                    // A mismatch in either direction is logged: fewer rows when some domains were
                    // absent, more when some domains had several rows.
                    if (totalRemoved != totalToRemove)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToRemove + " Total Entries: " + totalRemoved);

                    totalEntries = totalRemoved;
                }
                catch (SQLiteException err)
                {
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return totalEntries;
        }

        /// <summary>
        /// Builds a complete INSERT for domain_table as literal SQL text, with no parameters.
        /// </summary>
        public string BuildDomainInsertStatement(DomainEntry entry)
        {
            // A null entry gives an empty string.
            string query = "";
            if (entry != null)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("INSERT INTO domain_table (domain, suffix, first_letter, black_listed)");
                // Text fields are quoted after escaping; black_listed is written unquoted using
                // its string form. A null text field becomes '' because string formatting writes
                // null as an empty string.
                builder.AppendFormat("VALUES ('{0}', '{1}', '{2}', {3})", EscapeSqlLiteral(entry.domain),
                    EscapeSqlLiteral(entry.suffix), EscapeSqlLiteral(entry.first_letter), entry.black_listed);

                query = builder.ToString();
            }
            return query;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the value stays one SQL string literal; for example
            // it's becomes it''s.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Inserts bad words with their scores, bound as parameters, in one transaction, and
        /// returns the net rows added.
        /// </summary>
        public int LoadBadwordTableAdditions(string tablename, SQLiteConnection connection, List<BadwordEntry> additions)
        {
            int totalEntries = 0;
            if (tablename == null || connection == null || additions == null)
            {
                return totalEntries;
            }
            int totalAdded = 0;
            int totalToAdd = additions.Count;
            int counter = 0;
            if (additions.Count > 0)
            {
                try
                {
                    var cmd = new SQLiteCommand(connection);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_initial = Convert.ToInt32(cmd.ExecuteScalar());

                    var sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in additions)
                    {
                        counter++;
                        if (counter % 100000 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            string bad = entry.bad_word;
                            int score = entry.score;
                            // Values are bound as parameters, so quotes in a word need no escaping
                            // here.
                            string insertQuery = "INSERT INTO " + tablename + " (bad_word, score)VALUES (@bad_word, @score)";
                            sqlCommand.CommandText = insertQuery;
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@bad_word", bad);
                            sqlCommand.Parameters.AddWithValue("@score", score);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException err)
                        {
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    var cmd2 = new SQLiteCommand(connection);
                    cmd2.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_post = Convert.ToInt32(cmd2.ExecuteScalar());
                    // Net growth of the table; failed inserts, for example ones rejected by the
                    // table, lower it below the list length.
                    totalAdded = count_post - count_initial;
                    if (counter == totalAdded)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalAdded);

                    if (totalAdded != totalToAdd)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToAdd + " Total Entries: " + totalAdded);

                    totalEntries = totalAdded;
                }
                catch (SQLiteException err)
                {
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return totalEntries;
        }

        /// <summary>
        /// Applies score updates in one transaction and returns how many update statements ran
        /// without an exception.
        /// </summary>
        public int LoadBadwordTableUpdates(string tablename, SQLiteConnection connection, List<BadwordEntry> updates)
        {
            int totalEntries = 0;
            if (tablename == null || connection == null || updates == null)
            {
                return totalEntries;
            }
            int totalUpdated = 0;
            int totalToUpdate = updates.Count;
            if (updates.Count > 0)
            {
                try
                {
                    var sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in updates)
                    {
                        // The check runs before the increment, so a dot prints on the first entry
                        // and after every tenth success; after a failure, the next entry can print
                        // a dot again.
                        if (totalUpdated % 10 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            string bad = entry.bad_word;
                            int score = entry.score;
                            // bad_word is set to the value it is matched on, so only score can
                            // change in a matching row.
                            string query = "UPDATE " + tablename + " SET "+
                                "bad_word=@bad_word, score=@score" + 
                                " WHERE bad_word=@bad_word";
                            sqlCommand.CommandText = query;
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@bad_word", bad);
                            sqlCommand.Parameters.AddWithValue("@score", score);
                            sqlCommand.ExecuteNonQuery();
                            // Counts statements that did not throw, not rows changed: an update
                            // for a word absent from the table still counts as one.
                            totalUpdated++;
                        }
                        catch (SQLiteException err)
                        {
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    // With no failing statements this always holds, because no row counts are
                    // taken here.
                    if (totalToUpdate == totalUpdated)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalUpdated);

                    if (totalUpdated != totalToUpdate)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToUpdate + " Total Entries: " + totalUpdated);

                    totalEntries = totalUpdated;
                }
                catch (SQLiteException err)
                {
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return totalEntries;
        }

        /// <summary>
        /// Deletes bad-word rows by word in one transaction and returns how many rows the table
        /// lost.
        /// </summary>
        public int RemoveBadwordTableDeletions(string tablename, SQLiteConnection connection, List<BadwordEntry> deletions)
        {
            int totalEntries = 0;
            if (tablename == null || connection == null || deletions == null)
            {
                return totalEntries;
            }
            int totalRemoved = 0;
            int totalToRemove = deletions.Count;
            int counter = 0;
            if (deletions.Count > 0)
            {
                try
                {

                    var cmd = new SQLiteCommand(connection);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_initial = Convert.ToInt32(cmd.ExecuteScalar());

                    var sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in deletions)
                    {
                        counter++;
                        if (counter % 100000 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            // Matching is on bad_word only; the entry's score is ignored.
                            var query = "DELETE FROM " + tablename + " WHERE bad_word=@bad_word";
                            sqlCommand.CommandText = query;
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@bad_word", entry.bad_word);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException err)
                        {
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    var cmd2 = new SQLiteCommand(connection);
                    cmd2.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_post = Convert.ToInt32(cmd2.ExecuteScalar());
                    // As with the domain deletions, duplicate words can make this larger than the
                    // list length and absent words make it smaller.
                    totalRemoved = count_initial - count_post;
                    if (counter == totalRemoved)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalRemoved);

                    if (totalRemoved != totalToRemove)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToRemove + " Total Entries: " + totalRemoved);

                    totalEntries = totalRemoved;
                }
                catch (SQLiteException err)
                {
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return totalEntries;
        }

        /// <summary>
        /// Inserts suffixes one per entry in one transaction and returns the net rows added.
        /// </summary>
        public int LoadSuffixTableAdditions(string tablename, SQLiteConnection connection, List<SuffixEntry> additions)
        {
            int totalEntries = 0;
            if (tablename == null || connection == null || additions == null)
            {
                return totalEntries;
            }
            int totalAdded = 0;
            int totalToAdd = additions.Count;
            int counter = 0;
            if (additions.Count > 0)
            {
                try
                {
                    var cmd = new SQLiteCommand(connection);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_initial = Convert.ToInt32(cmd.ExecuteScalar());

                    var sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in additions)
                    {
                        counter++;
                        // Progress dots come every 100 entries here, more often than in the other
                        // helpers.
                        if (counter % 100 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            string suffix = entry.suffix;
                            // Only the suffix column is written.
                            string query = "INSERT INTO " + tablename + " (suffix)VALUES (@suffix)";
                            sqlCommand.CommandText = query;
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@suffix", suffix);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException err)
                        {
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    var cmd2 = new SQLiteCommand(connection);
                    cmd2.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_post = Convert.ToInt32(cmd2.ExecuteScalar());
                    totalAdded = count_post - count_initial;
                    if (counter == totalAdded)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalAdded);

                    if (totalAdded != totalToAdd)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToAdd + " Total Entries: " + totalAdded);

                    totalEntries = totalAdded;
                }
                catch (SQLiteException err)
                {
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            return totalEntries;
        }

        /// <summary>
        /// Deletes suffix rows whose text matches each entry, in one transaction, and returns how
        /// many rows the table lost.
        /// </summary>
        public int RemoveSuffixTableDeletions(string tablename, SQLiteConnection connection, List<SuffixEntry> deletions)
        {
            int totalEntries = 0;
            if (tablename == null || connection == null || deletions == null)
            {
                return totalEntries;
            }
            int totalRemoved = 0;
            int totalToRemove = deletions.Count;
            int counter = 0;
            if (deletions.Count > 0)
            {
                try
                {

                    var cmd = new SQLiteCommand(connection);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_initial = Convert.ToInt32(cmd.ExecuteScalar());

                    var sqlCommand = new SQLiteCommand(connection);
                    SQLiteTransaction trans = connection.BeginTransaction();
                    sqlCommand.Transaction = trans;

                    foreach (var entry in deletions)
                    {
                        counter++;
                        if (counter % 100000 == 0)
                        {
                            Console.Write(".");
                        }
                        try
                        {
                            // Every row with the same suffix text is removed.
                            var query = "DELETE FROM " + tablename + " WHERE suffix=@suffix";
                            sqlCommand.CommandText = query;
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@suffix", entry.suffix);
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException err)
                        {
                            Debug.WriteLine("SQLiteException" + err);
                        }
                    }
                    trans.Commit();

                    var cmd2 = new SQLiteCommand(connection);
                    cmd2.CommandText = "SELECT COUNT(*) FROM " + tablename;
                    int count_post = Convert.ToInt32(cmd2.ExecuteScalar());
                    // A list of 3 suffixes where one is absent from the table gives totalRemoved
                    // 2, which logs a warning and returns 2.
                    totalRemoved = count_initial - count_post;
                    if (counter == totalRemoved)
                        Debug.WriteLine("DatabaseBuilder: Total Entries: " + totalRemoved);

                    if (totalRemoved != totalToRemove)
                        Debug.WriteLine("DatabaseBuilder: WARNING: Some entries ignored. Attempted Entries: " + totalToRemove + " Total Entries: " + totalRemoved);

                    totalEntries = totalRemoved;
                }
                catch (SQLiteException err)
                {
                    Debug.WriteLine("SQLiteException" + err);
                }
            }
            // 0 here means empty or null input, an error around the batch, or that no listed
            // suffix was found.
            return totalEntries;
        }
    }
}
