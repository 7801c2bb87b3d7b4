/*
 * Classifies a URL's domain as black-listed, white-listed or neither, using either domain lists
 * read from two text files into nested in-memory lookups or two SQLite tables queried per call.
 * The constructor loads whichever source DataSource selects, while EvaluateDomain picks the lookup
 * by ListSearchTechnique, so a technique that does not match the loaded source finds nothing and
 * answers NotWhiteOrBlack. EvaluateDomain extracts the domain and consults an optional
 * MonitorCache keyed by that domain. It then tries the domain and its parent names against the
 * lists and caches the answer. VerifyDomainFromServer asks X3ApiClient instead and writes its
 * verdict into the user domain table, which the database lookup consults before the main table.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

using brabelia.lib.Client;

namespace brabelia.lib.Web
{
  public class DomainChecker
  {
    /// <summary>
    /// Selects what the constructor loads: the two text files into dictionaries, or a test
    /// connection to the SQLite file named in SettingsData.
    /// </summary>
    public enum DataSource
    {
      TextFile,
      Database
    }

    /// <summary>
    /// Selects the lookup EvaluateDomain runs; NextTechnique (value 3) matches no case there, so
    /// with it every evaluation returns NotWhiteOrBlack, and that answer is still cached.
    /// </summary>
    public enum ListSearchTechnique
    {
      DictionaryBySuffix,
      DatabaseQuery,
      NextTechnique = 3
    }
    // Data sources
    private DataSource _dataSource;
    private ListSearchTechnique _searchTechnique;

    // Text files
    private string _blackListFilename;
    /// <summary>
    /// Maps the last dot-separated label of each listed line (for "ads.example.com", "com") to its
    /// first character ('a') and then to the set of full lines, so a lookup touches only the set
    /// for that suffix and letter.
    /// </summary>
    private Dictionary<string, Dictionary<char, HashSet<string>>> _blackDomainDictionaryBySuffix;
    /// <summary>
    /// True only when the latest black-list read found at least one non-empty line; EvaluateDomain
    /// skips the black list while it is false, and the white-list flag below works the same way.
    /// </summary>
    private bool _validBlackDomainDictionary;
    private string _whiteListFilename;
    private Dictionary<string, Dictionary<char, HashSet<string>>> _whiteDomainDictionaryBySuffix;
    private bool _validWhiteDomainDictionary;
	/// <summary>
	/// One-shot flag: VerifyDomainFromServer sets it before inserting, and
	/// BuildDomainInsertStatementEx reads it to choose the source column value and then clears it.
	/// </summary>
	private bool userListed=false;
    // Database
    private string _sqlDatabaseName;
    /// <summary>
    /// Set by ConnectToDatabaseFile and reused by every insert and query, each of which opens its
    /// own short-lived connection.
    /// </summary>
    private string _connectionString;
    /// <summary>
    /// Opened and closed once to prove the file can be opened; lookups and inserts do not use it.
    /// </summary>
    private SQLiteConnection _sqlConnection;
    /// <summary>
    /// True once that test open succeeded; the database lookup does nothing while it is false.
    /// </summary>
    private bool _validSqlConnection;
    private string _sqlDomainTableName;
    private string _sqlUserDomainTableName;


    // Extractor
    private UrlDomainExtractor _domainExtractor;

    // Cache
    private MonitorCache _cachedDomainChecks;
    private bool _enableCaching;
    #region Methods

    public DomainChecker( bool enableCaching, DataSource dataSource, ListSearchTechnique technique )
    {
      // Data sources
      _blackListFilename = "data/BlackListDomains";
      // Both list paths are relative, so File.Exists and StreamReader resolve them against the
      // process's current directory.
      _whiteListFilename = "data/WhiteListDomains";
      _sqlDatabaseName = SettingsData.Instance.SqlDatabaseName;
      _sqlDomainTableName = SettingsData.Instance.SqlDomainTableName;
      _sqlUserDomainTableName = SettingsData.Instance.SqlUserDomainTableName;

     
      // Text files
      _blackDomainDictionaryBySuffix = new Dictionary<string, Dictionary<char, HashSet<string>>>( );
      _validBlackDomainDictionary = false;
      _whiteDomainDictionaryBySuffix = new Dictionary<string, Dictionary<char, HashSet<string>>>( );
      _validWhiteDomainDictionary = false;

      // Database
      _sqlConnection = null;
      _validSqlConnection = false;

      // Selection of implementation
      _dataSource = dataSource;
      _searchTechnique = technique;
     
      // Extractor
      _domainExtractor = new UrlDomainExtractor( );

      // Cache
      _enableCaching = enableCaching;
      // The cache exists only when caching is enabled; every other use tests _cachedDomainChecks
      // for null rather than this flag.
      if ( _enableCaching )
      {
        _cachedDomainChecks = new MonitorCache( "Domain Cache" );
      }

      // Failures here are not thrown: a missing file or a failed open only leaves the matching
      // valid flag false.
      if ( _dataSource == DataSource.Database )
      {
        ConnectToDatabaseFile( _sqlDatabaseName );
      }
      else if ( _dataSource == DataSource.TextFile )
      {
        LoadTextFile( _blackListFilename, true );
        LoadTextFile( _whiteListFilename, false );
      }
    }

    /// <summary>
    /// Runs whenever the garbage collector finalizes the object; it shuts the cache down and closes
    /// the test connection if it was ever opened.
    /// </summary>
    ~DomainChecker( )
    {
      if ( _cachedDomainChecks != null )
      {
        _cachedDomainChecks.ShutdownCache( );
      }

      _blackDomainDictionaryBySuffix = null;
      _whiteDomainDictionaryBySuffix = null;
      if ( _validSqlConnection )
      {
        _sqlConnection.Close( );
      }
    }

    /// <summary>
    /// Builds the SQLite connection string, then opens and immediately closes a connection to check
    /// it; success sets _validSqlConnection and returns true. A SQLiteException is logged and
    /// yields false, but the connection string stays set and an earlier true flag is not cleared.
    /// </summary>
    public bool ConnectToDatabaseFile( string filename )
    {
      bool result = false;
      try
      {
        _connectionString = "Data Source=" + filename + ";Version=3;";
        _sqlConnection = new SQLiteConnection( _connectionString );
        if ( _sqlConnection != null )
        {
          _sqlConnection.Open( );
          _validSqlConnection = true;
          _sqlConnection.Close( );
          result = true;
        }
      }
      catch ( SQLiteException e )
      {
        Diagnostic.Debug( "DomainChecker: SQLiteException: " + e );
      }

      return result;
    }

    /// <summary>
    /// Reading appends to the existing dictionary rather than replacing it, and the valid flag
    /// takes the outcome of this read alone, so a reload from a missing or empty file marks the
    /// list invalid even though earlier entries remain.
    /// </summary>
    public bool LoadTextFile( string filename, bool blackList )
    {
      bool result = false;
      if ( blackList )
      {
        if ( _blackDomainDictionaryBySuffix != null )
        {
          _validBlackDomainDictionary = ReadTextFileToDictionary( filename, _blackDomainDictionaryBySuffix );
          if ( _validBlackDomainDictionary )
          {
            result = true;
          }
        }
      }
      else
      {
        if ( _whiteDomainDictionaryBySuffix != null )
        {
          _validWhiteDomainDictionary = ReadTextFileToDictionary( filename, _whiteDomainDictionaryBySuffix );
          if ( _validWhiteDomainDictionary )
          {
            result = true;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Adds each non-empty line verbatim, case and whitespace included, under its last label and
    /// first character; a line without a dot is its own suffix. Returns true only when the file
    /// exists and held at least one such line.
    /// </summary>
    private bool ReadTextFileToDictionary( string filename, Dictionary<string, Dictionary<char, HashSet<string>>> dictionary )
    {
      bool result = false;
      if ( filename == null || dictionary == null )
        return result;

      int totalEntries = 0;
      int totalLists = 0;
      int totalSuffixes = 0;
      if( File.Exists( filename ) )
      {
        using ( StreamReader sr = new StreamReader( filename ) )
        {
          string line;
          while ( ( line = sr.ReadLine( ) ) != null )
          {
            if ( !string.IsNullOrEmpty( line ) )
            {
              char[] delimiter = {'.'};
              string[] subStrings = line.Split( delimiter );

              string suffix = subStrings[subStrings.Length - 1];
              char firstLetter = line[0];
              
              Dictionary<char, HashSet<string>> letterDictionary;
              if ( dictionary.TryGetValue( suffix, out letterDictionary ) )
              {
                HashSet<string> list = null;
                if ( letterDictionary.TryGetValue( firstLetter, out list ) )
                {
                  list.Add( line );
                  // The counter counts lines, so a repeated line that the HashSet ignores still
                  // adds one to totalEntries.
                  totalEntries++;
                }
                else
                {
                  HashSet<string> firstList = new HashSet<string>( );
                  totalLists++;
                  firstList.Add( line );
                  totalEntries++;

                  letterDictionary.Add( firstLetter, firstList );
                }
              }
              else
              {
                // First line for this suffix: the letter dictionary and its first set are created
                // together.
                Dictionary<char, HashSet<string>> newLetterDictionary = new Dictionary<char, HashSet<string>>( );
                totalSuffixes++;

                HashSet<string> newList = new HashSet<string>( );
                totalLists++;
                newList.Add( line );
                totalEntries++;

                newLetterDictionary.Add( firstLetter, newList );
                dictionary.Add( suffix, newLetterDictionary );
              }
            }
          }
        }
        if ( totalEntries > 0 )
        {
          result = true;
          Diagnostic.Debug( "DomainChecker: Filename: " + filename + " Total Entries: " + totalEntries + " Total Lists: " + totalLists );
        }
      }
      else
      {
        Diagnostic.Debug( "DomainChecker: No file found." );
      }

      return result;
    }

    public void ResetCache( )
    {
      if ( _cachedDomainChecks != null )
      {
        _cachedDomainChecks.ResetCache( );
      }
    }

    /// <summary>
    /// Runs a full EvaluateDomain; under DictionaryBySuffix a domain in both lists gives Black, so
    /// this returns false for it.
    /// </summary>
    public bool IsWhiteListed( string domain )
    {
      bool result = false;
      MonitorService.CheckResult check = EvaluateDomain( domain );
      if ( check == MonitorService.CheckResult.White )
      {
        result = true;
      }
      return result;
    }

    /// <summary>
    /// Calling both IsWhiteListed and IsBlackListed evaluates the URL twice; with caching enabled
    /// the second call may be answered from the cache.
    /// </summary>
    public bool IsBlackListed( string domain )
    {
      bool result = false;
      MonitorService.CheckResult check = EvaluateDomain( domain );
      if ( check == MonitorService.CheckResult.Black )
      {
        result = true;
      }
      return result;
    }
    /// <summary>
    /// Asks X3ApiClient to verify the URL with the stored auth token and, on HTTP 200 or 201, reads
    /// user_listed from the JSON: 1 stores domain_path as black and returns Black, 0 stores it as
    /// white and returns White, anything else returns NotWhiteOrBlack. A null response, another
    /// status or any exception before the assignment leaves NotWhiteOrBlack, and the cache is not
    /// updated here.
    /// </summary>
    public MonitorService.CheckResult VerifyDomainFromServer(string url)
    {
        MonitorService.CheckResult result=MonitorService.CheckResult.NotWhiteOrBlack;
		try
		{
			X3ApiClient x3Api = new X3ApiClient();
            var response = x3Api.VerifyDomain(SettingsData.Instance.AuthToken, url);
            if (response == null)
                return result;
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.Created)
            {
                dynamic parsedResult = x3Api.ReadJson(response);
                if (parsedResult.user_listed == 1)
                {
                    // Set before the insert so the stored row gets source 1.
                    userListed = true;
                    InsertDomainsToUserTable(parsedResult.domain_path, 1);
                    result= MonitorService.CheckResult.Black;
                }
                else if (parsedResult.user_listed == 0)
                {
                    userListed = true;
                    InsertDomainsToUserTable(parsedResult.domain_path, 0);
                    result = MonitorService.CheckResult.White;
                }
                else
                    result = MonitorService.CheckResult.NotWhiteOrBlack;
                
			}
		}
		catch(Exception e)
		{
			Diagnostic.Debug(string.Format("[X3ApiClient] Error Posting request: {0}",e.Message));
		}
        return result;
    }
    /// <summary>
    /// Returns NotWhiteOrBlack without caching when the URL or extracted domain is null. The cache
    /// key is the extracted domain, so URLs on the same domain share one answer, and a cache hit
    /// returns before the search and the debug log.
    /// </summary>
    public MonitorService.CheckResult EvaluateDomain( string url )
    {
      MonitorService.CheckResult result = MonitorService.CheckResult.NotWhiteOrBlack;
      string domain = null;
      if ( _domainExtractor != null )
      {
        domain = _domainExtractor.ExtractDomainString( url );
      }

      if ( domain == null || url == null )
        return result;

      Stopwatch stopwatch = new Stopwatch( );
      stopwatch.Start( );
      int numIterations = 0;


      if ( _cachedDomainChecks != null )
      {
        MonitorCacheItem item = _cachedDomainChecks.GetCachedItem( domain );
        if ( item != null )
        {
          return item._result;
        }
      }

      switch ( _searchTechnique )
      {
        case ListSearchTechnique.DictionaryBySuffix:
          if ( _validBlackDomainDictionary )
          {
            // The black list is searched first and the white list only when that found nothing, so
            // a domain listed in both is Black.
            if ( SearchDomainDictionary( domain, url, _blackDomainDictionaryBySuffix ) )
            {
              result = MonitorService.CheckResult.Black;
            }
          }
          if ( result == MonitorService.CheckResult.NotWhiteOrBlack )
          {
            if ( _validWhiteDomainDictionary )
            {
              if ( SearchDomainDictionary( domain, url, _whiteDomainDictionaryBySuffix ) )
              {
                result = MonitorService.CheckResult.White;
              }
            }
          }
          break;

        // Each candidate name is looked up in the user table before the main table, so a user
        // entry overrides the main table for that name; "a.b.example.com" can take up to six
        // queries, each on a new connection.
        case ListSearchTechnique.DatabaseQuery:
          if ( _validSqlConnection )
          {
            char[] delimiter = {'.'};
            string[] subStrings = domain.Split( delimiter );
            // get suffix
            string suffix = subStrings[subStrings.Length - 1];
            // Walks from the shortest candidate to the full name: for "a.b.example.com", i=2 gives
            // "example.com", i=1 "b.example.com", i=0 the whole domain. The walk stops at the
            // first candidate that is listed, so a listed parent domain decides for its
            // subdomains.
            for ( int i = subStrings.Length - 2; i > -1 && result == MonitorService.CheckResult.NotWhiteOrBlack; i-- )
            {
              // Starts at the dot before the suffix and steps one dot further left per extra
              // label; when no dot is left, LastIndexOf returns -1 and Substring(0) takes the
              // whole domain.
              int lastIndex = domain.LastIndexOf( "." );
              for ( int j = i; j < subStrings.Length - 1; j++ )
              {
                lastIndex = domain.LastIndexOf( ".", lastIndex - 1 );
              }

              string subDomain = domain.Substring( lastIndex + 1 );
              // Every candidate holds a dot, so it has the two characters that Substring(0, 2)
              // takes; a domain with no dot gives no pass at all, so it ends as NotWhiteOrBlack.
              string firstLetters = subDomain.Substring( 0, 2 );
              result = ExecuteDomainSearchInSQL( _sqlUserDomainTableName, subDomain, suffix, firstLetters );
              if ( result == MonitorService.CheckResult.NotWhiteOrBlack )
              {
                result = ExecuteDomainSearchInSQL( _sqlDomainTableName, subDomain, suffix, firstLetters );
              }
            }
          }
          break;
      }

      // Every computed answer, NotWhiteOrBlack included, is stored under the domain, so a later
      // change to the lists is not seen for that domain while the entry stays cached; ResetCache
      // clears it.
      if ( _cachedDomainChecks != null )
      {
        _cachedDomainChecks.AddCacheItem( domain, result );
      }
      stopwatch.Stop( );
      Diagnostic.Debug( "DomainChecker: Results: " + result + " for: " + url + " Num Loops: " + numIterations + " Elapsed Time: " + stopwatch.Elapsed.ToString( ) );

      return result;
    }

    /// <summary>
    /// Reduces the URL to its domain and inserts one row for it in its own transaction on a new
    /// connection. A SQLiteException from the insert is logged and the transaction is still
    /// committed; one from opening is logged by the outer catch. If no domain is extracted, Split
    /// throws a NullReferenceException that is not caught here and reaches the caller.
    /// </summary>
    private void InsertDomainsToUserTable( string url, int blacklisted )
    {
      SQLiteConnection insertConnection = null;
      SQLiteCommand insertCommand = null;

      try
      {
        string domain = null;
        if ( _domainExtractor != null )
        {
          domain = _domainExtractor.ExtractDomainString( url );
        }
        using ( insertConnection = new SQLiteConnection( _connectionString ) )
        {
          insertConnection.Open( );

          if ( insertConnection != null )
          {
            insertCommand = new SQLiteCommand( insertConnection );
            SQLiteTransaction transaction = insertConnection.BeginTransaction( );
            insertCommand.Transaction = transaction;

            try
            {
              char[] delimiter = {'.'};
              string[] subStrings = domain.Split( delimiter );
              // get suffix
              string suffix = subStrings[subStrings.Length - 1];
              // The statement text fixes black_listed, source and expiration date, and the
              // parameters supply the domain, the suffix and the first two characters, the columns
              // ExecuteDomainSearchInSQL filters on. It writes to user_domain_table by name, while
              // lookups read the table named in SettingsData.
              insertCommand.CommandText = BuildDomainInsertStatementEx( domain, blacklisted );
              insertCommand.Parameters.AddWithValue( "@domain", domain );
              insertCommand.Parameters.AddWithValue( "@suffix", suffix );
              insertCommand.Parameters.AddWithValue( "@firstLetters", domain.Substring( 0, Math.Min( 2, domain.Length ) ) );
              insertCommand.ExecuteNonQuery( );
            }
            catch ( SQLiteException e )
            {
              Debug.WriteLine( "SQLiteException" + e );
            }
            transaction.Commit( );
          }
          else
          {
            Diagnostic.Debug( "Insert Domain: SQLiteException: " );
          }
        }
      }
      catch ( SQLiteException e )
      {
        Diagnostic.Debug( "Insert Domain: SQLiteException: " + e );
      }
      finally
      {
        if ( insertConnection != null )
          insertConnection.Dispose( );
        if ( insertCommand != null )
          insertCommand.Dispose( );
      }
    }

    /// <summary>
    /// Returns one INSERT OR IGNORE statement, so SQLite skips the row instead of failing when it
    /// would break a uniqueness constraint on the table.
    /// </summary>
    private string BuildDomainInsertStatementEx( string domain, int blackListed )
    {
      char[] delimiter = {'.'};
      string[] subStrings = domain.Split( delimiter );
      string suffix = subStrings[subStrings.Length - 1];
      string firstLetters = domain.Substring( 0, Math.Min( 2, domain.Length ) );
      DateTime dtNow = DateTime.Now;

      StringBuilder sb = new StringBuilder( );
	  // The two branches differ only in the source column: 0 unless userListed is set,
	  // otherwise 1, which also resets the flag. The expiration date is three months from now in
	  // local time, in the sortable format "s".
	  if (!userListed)
	  {
		sb.AppendFormat( "INSERT OR IGNORE INTO user_domain_table (domain, suffix, first_letter, black_listed,source,expiration_date)" );
		sb.AppendFormat( "VALUES (@domain, @suffix, @firstLetters, {0},{1},'{2}')", blackListed,0,dtNow.AddMonths(3).ToString("s"));
	  }
	  if (userListed)
	  {
		sb.AppendFormat("INSERT OR IGNORE INTO user_domain_table (domain, suffix, first_letter, black_listed,source,expiration_date)");
		sb.AppendFormat("VALUES (@domain, @suffix, @firstLetters, {0},{1},'{2}')", blackListed, 1, dtNow.AddMonths(3).ToString("s"));
		userListed = false;
	  }

      return sb.ToString( );
    }

    /// <summary>
    /// Looks up one exact name in the given table, narrowed by suffix and two-character prefix, and
    /// maps black_listed of the first matching row: 0 to White, 1 to Black, any other value to
    /// NotWhiteOrBlack. The table name is concatenated into the SQL because SQL parameters cannot
    /// stand for identifiers; it comes from SettingsData. A SQLiteException is logged and yields
    /// NotWhiteOrBlack.
    /// </summary>
    private MonitorService.CheckResult ExecuteDomainSearchInSQL( string tablename, string domain, string suffix, string firstLetters )
    {
      MonitorService.CheckResult result = MonitorService.CheckResult.NotWhiteOrBlack;
      SQLiteConnection sqlConnection = null;
      SQLiteCommand sqlCommand = null;
      try
      {
        string stm = "SELECT domain, black_listed FROM " + tablename + " WHERE suffix=@suffix AND first_letter=@firstLetters AND domain=@domain";

        using ( sqlConnection = new SQLiteConnection( _connectionString ) )
        {
          sqlConnection.Open( );

          Stopwatch sqlStopWatch = new Stopwatch( );
          sqlStopWatch.Start( );
          sqlCommand = new SQLiteCommand( stm, sqlConnection );
          sqlCommand.Parameters.AddWithValue( "@suffix", suffix );
          sqlCommand.Parameters.AddWithValue( "@firstLetters", firstLetters );
          sqlCommand.Parameters.AddWithValue( "@domain", domain );
          sqlStopWatch.Stop( );

          sqlStopWatch.Restart( );
          SQLiteDataReader reader = sqlCommand.ExecuteReader( );
          sqlStopWatch.Stop( );
          sqlStopWatch.Reset( );

          if ( reader.HasRows )
          {
            if ( reader.Read( ) )
            {
              int blackListed = Convert.ToInt32( reader["black_listed"].ToString( ) );
              switch ( blackListed )
              {
                case 0:
                  result = MonitorService.CheckResult.White;
                  // With the debug flag set, every match opens a modal message box, which blocks
                  // this call until it is closed.
                  if (SettingsData.Instance.DebugFlag1Enabled)
                  {
                      MessageBox.Show("Found whitelist domain: " + domain);
                  }
                  break;

                case 1:
                  result = MonitorService.CheckResult.Black;
                  if (SettingsData.Instance.DebugFlag1Enabled)
                  {
                      MessageBox.Show("Found blacklist domain: " + domain);
                  }
                  break;

                default:
                  result = MonitorService.CheckResult.NotWhiteOrBlack;
                  break;
              }
            }
          }
          reader.Close( );
        }
      }
      catch ( SQLiteException e )
      {
        Diagnostic.Debug( "DomainChecker: SQLiteException: " + e );
      }
      finally
      {
        if ( sqlConnection != null )
          sqlConnection.Dispose( );
        if ( sqlCommand != null )
          sqlCommand.Dispose( );
      }
      return result;
    }

    /// <summary>
    /// Returns true if any candidate, from the name just above the suffix up to the full domain, is
    /// in the set for its suffix and first character; unlike the database walk it checks every
    /// candidate. A domain with no dot yields no candidate and returns false, and url is only
    /// checked for null.
    /// </summary>
    private bool SearchDomainDictionary( string domain, string url, Dictionary<string, Dictionary<char, HashSet<string>>> dictionary )
    {
      bool result = false;
      if ( domain == null || url == null || dictionary == null )
        return result;

      char[] delimiter = {'.'};
      string[] subStrings = domain.Split( delimiter );
      // get suffix
      string suffix = subStrings[subStrings.Length - 1];

      Dictionary<char, HashSet<string>> letterDictionary;
      if ( dictionary.TryGetValue( suffix, out letterDictionary ) )
      {
        for ( int i = subStrings.Length - 2; i > -1; i-- )
        {
          int lastIndex = domain.LastIndexOf( "." );
          for ( int j = i; j < subStrings.Length - 1; j++ )
          {
            lastIndex = domain.LastIndexOf( ".", lastIndex - 1 );
          }

          string subDomain = domain.Substring( lastIndex + 1 );
          // Sets are keyed by the first character of the whole candidate, so "b.example.com" and
          // "example.com" are looked up in different sets ('b' and 'e').
          char firstLetter = subDomain[0];

          HashSet<string> list = null;
          if ( letterDictionary.TryGetValue( firstLetter, out list ) )
          {
            if ( list.Contains( subDomain ) )
            {
              result = true;
            }
          }
        }
      }
      return result;
    }
    #endregion
  }
}
