using System;
using brabelia.lib;
using brabelia.lib.Client;
using brabelia.lib.Web;
using Newtonsoft.Json.Linq;
using VendorApi;
using Xunit;

namespace BrabeLia.Tests
{
    /// <summary>
    /// The three syncs and the domain checks on what they wrote, against the replacement server and
    /// a database made from the shipped schema.
    /// </summary>
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// A first sync into an empty database reports all three kinds of change.
        /// </summary>
        private const DatabaseManager.DatabaseChangeBitMask AllChanges = DatabaseManager.DatabaseChangeBitMask.DOMAIN_CHANGES
            | DatabaseManager.DatabaseChangeBitMask.BADWORD_CHANGES | DatabaseManager.DatabaseChangeBitMask.SUFFIX_CHANGES;

        // The parent's blacklist also holds kids.example, which the shared list has white, as an
        // address with a scheme and a path; the kid's holds the one-letter domain x.
        private readonly Server _server = TestEnvironment.StartServer(data =>
        {
            ((JArray)data["users"][0]["blacklist"]).Add("https://www.kids.example/games");
            ((JArray)data["users"][1]["blacklist"]).Add("x");
        });

        /// <summary>
        /// The field initializer has already started the server, so this login reaches it. Each
        /// test starts with a fresh database and the parent signed in.
        /// </summary>
        public SyncTests()
        {
            TestEnvironment.ResetDatabase();
            Assert.True(new ApiController().Login("parent@example.com", "secret1"));
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private static long Count(string sql, params object[] values)
        {
            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast. The argument is a table
            // name, optionally followed by a WHERE clause.
            return (long)TestEnvironment.Scalar("SELECT COUNT(*) FROM " + sql, values);
        }

        private static DomainChecker NewChecker()
        {
            return new DomainChecker(false, DomainChecker.DataSource.Database, DomainChecker.ListSearchTechnique.DatabaseQuery);
        }

        [Fact]
        public void DatabaseSyncFillsTheTablesOnceAndStoresTheVersion()
        {
            Assert.Equal(AllChanges, DatabaseManager.Instance.Synchronize());
            // The version is stored only after a sync succeeds. A second sync with nothing new on
            // the server then reports no changes.
            Assert.Equal(2L, Convert.ToInt64(TestEnvironment.Scalar("SELECT version FROM version_table WHERE item=@p0", "database")));
            Assert.Equal(3L, Count("domain_table"));
            Assert.Equal(0L, Count("domain_table WHERE domain=@p0", "gambling.example"));
            Assert.Equal(45L, Convert.ToInt64(TestEnvironment.Scalar("SELECT score FROM badword_table WHERE bad_word=@p0", "casino")));
            Assert.Equal(3L, Count("suffix_table"));

            Assert.Equal(DatabaseManager.DatabaseChangeBitMask.NO_CHANGES, DatabaseManager.Instance.Synchronize());
        }

        [Fact]
        public void DatabaseSyncWithTheServerDownChangesNothing()
        {
            TestEnvironment.ServerDown();
            // With the server unreachable, the version stays 0 and no table is touched.
            Assert.Equal(DatabaseManager.DatabaseChangeBitMask.NO_CHANGES, DatabaseManager.Instance.Synchronize());
            Assert.Equal(0L, Convert.ToInt64(TestEnvironment.Scalar("SELECT version FROM version_table WHERE item=@p0", "database")));
            Assert.Equal(0L, Count("domain_table"));
        }

        [Fact]
        public void UserListSyncsWriteTheirRowsAndAFullSyncReplacesThem()
        {
            BlacklistManager.Instance.Synchronize(false);
            WhitelistManager.Instance.Synchronize(false);
            Assert.Equal(3L, Count("user_domain_table WHERE black_listed=1 AND source=1"));
            // first_letter holds the first two characters: "good.example" gives "go".
            Assert.Equal(1L, Count("user_domain_table WHERE black_listed=0 AND domain=@p0 AND first_letter=@p1", "good.example", "go"));

            // A full sync for another user replaces the parent's rows. The kid's two blacklist
            // entries plus two whitelist entries give 4 rows, with none of the parent's left.
            Assert.True(new ApiController().Login("kid@example.com", "secret2"));
            BlacklistManager.Instance.Synchronize(true);
            WhitelistManager.Instance.Synchronize(true);
            Assert.Equal(1L, Count("user_domain_table WHERE black_listed=1 AND domain=@p0", "games.test"));
            // A domain shorter than two characters is stored whole as its first_letter. @p0 is
            // bound once and used twice.
            Assert.Equal(1L, Count("user_domain_table WHERE black_listed=1 AND domain=@p0 AND first_letter=@p0", "x"));
            Assert.Equal(2L, Count("user_domain_table WHERE black_listed=0"));
            Assert.Equal(4L, Count("user_domain_table"));
        }

        [Fact]
        public void UserListSyncKeepsTheStoredRowsWhenAnItemCannotBeRead()
        {
            BlacklistManager.Instance.Synchronize(false);
            _server.Stop();
            // The data is read when the server starts, so a null item needs a second server. That
            // server has its own port, so the parent signs in again there.
            Server unreadable = TestEnvironment.StartServer(data => ((JArray)data["users"][0]["blacklist"]).Insert(1, JValue.CreateNull()));
            try
            {
                Assert.True(new ApiController().Login("parent@example.com", "secret1"));
                BlacklistManager.Instance.Synchronize(false);
                // One unreadable item leaves the three stored rows in place rather than writing
                // part of the list.
                Assert.Equal(3L, Count("user_domain_table WHERE black_listed=1"));
            }
            finally
            {
                unreadable.Stop();
            }
        }

        [Fact]
        public void ClearExpiredUserDomainsRemovesOnlyTheRowsPastTheirDate()
        {
            BlacklistManager.Instance.Synchronize(false);
            // Every row gets the same source, so only the date sets them apart. bad.example is
            // dated a day back in sortable form, and the count drops from 3 to 2.
            TestEnvironment.Scalar("UPDATE user_domain_table SET source=0");
            TestEnvironment.Scalar("UPDATE user_domain_table SET expiration_date=@p0 WHERE domain=@p1", DateTime.Now.AddDays(-1).ToString("s"), "bad.example");
            BlacklistManager.Instance.ClearExpiredUserDomains();
            Assert.Equal(0L, Count("user_domain_table WHERE domain=@p0", "bad.example"));
            Assert.Equal(2L, Count("user_domain_table"));
        }

        [Fact]
        public void CheckerFindsListedDomainsAndTheUsersDecisionWins()
        {
            DatabaseManager.Instance.Synchronize();
            BlacklistManager.Instance.Synchronize(false);
            DomainChecker checker = NewChecker();
            Assert.Equal(MonitorService.CheckResult.Black, checker.EvaluateDomain("http://adult.example/page"));
            // Any depth of subdomain matches the listed domain.
            Assert.Equal(MonitorService.CheckResult.Black, checker.EvaluateDomain("http://www.a.b.adult.example/"));
            // The shared list has kids.example as white, but the parent's blacklist entry wins.
            // That entry was given as a full address and is matched by its domain.
            Assert.Equal(MonitorService.CheckResult.Black, checker.EvaluateDomain("kids.example"));
            Assert.Equal(MonitorService.CheckResult.NotWhiteOrBlack, checker.EvaluateDomain("http://unknown.example/"));
        }

        [Fact]
        public void VerifyDomainFromServerStoresTheServersDecision()
        {
            DomainChecker checker = NewChecker();
            // The domain is unknown until the server is asked.
            Assert.Equal(MonitorService.CheckResult.NotWhiteOrBlack, checker.EvaluateDomain("http://a.worse.example/"));
            Assert.Equal(MonitorService.CheckResult.Black, checker.VerifyDomainFromServer("http://a.worse.example/"));
            Assert.Equal(MonitorService.CheckResult.White, checker.VerifyDomainFromServer("http://good.example/"));
            // The decision is stored under worse.example, not under the subdomain that was asked
            // about, so later checks need no server.
            Assert.Equal(1L, Count("user_domain_table WHERE domain=@p0 AND black_listed=1", "worse.example"));
            Assert.Equal(MonitorService.CheckResult.Black, checker.EvaluateDomain("http://a.worse.example/"));
            Assert.Equal(MonitorService.CheckResult.White, checker.EvaluateDomain("http://www.good.example/"));
        }
    }
}
