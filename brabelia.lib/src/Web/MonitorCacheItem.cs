using System;

namespace brabelia.lib.Web
{
    /// <summary>
    /// One cached domain check and the time it expires.
    /// </summary>
    public class MonitorCacheItem
    {
        public readonly string _value;
        public readonly MonitorService.CheckResult _result;
        private readonly DateTime _expiration;

        public MonitorCacheItem(string value, MonitorService.CheckResult result, TimeSpan expireTimespan)
        {
            _value = value;
            _result = result;
            // Local clock time. Example: an item added at 10:00 with 14 minutes counts as expired
            // from 10:14 on, since IsExpired uses >=.
            _expiration = DateTime.Now + expireTimespan;
        }

        public bool IsExpired()
        {
            return DateTime.Now >= _expiration;
        }
    }
}
