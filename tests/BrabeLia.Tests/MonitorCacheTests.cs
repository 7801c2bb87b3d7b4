using System;
using brabelia.lib.Web;
using Xunit;

namespace BrabeLia.Tests
{
    public class MonitorCacheTests
    {
        [Fact]
        public void RepeatedKeyTakesItsNewResult()
        {
            var cache = new MonitorCache("test");
            Assert.True(cache.AddCacheItem("bad.example", MonitorService.CheckResult.Black));
            // Adding a key that is already cached still returns true, and the newer result
            // replaces the older one.
            Assert.True(cache.AddCacheItem("bad.example", MonitorService.CheckResult.White));
            Assert.Equal(MonitorService.CheckResult.White, cache.GetCachedItem("bad.example")._result);
            cache.ShutdownCache();
        }

        [Fact]
        public void ItemPastItsExpiryReportsIt()
        {
            // A zero lifetime is expected to count as expired at once.
            Assert.True(new MonitorCacheItem("a.example", MonitorService.CheckResult.Black, TimeSpan.Zero).IsExpired());
            Assert.False(new MonitorCacheItem("a.example", MonitorService.CheckResult.Black, TimeSpan.FromMinutes(1)).IsExpired());
        }
    }
}
