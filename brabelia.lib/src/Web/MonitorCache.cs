using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using brabelia.lib.Web;


namespace brabelia.lib.Web
{
    public class MonitorCache
    {
        private string _cacheName;
        private ConcurrentDictionary<string, MonitorCacheItem> _items;
        private Thread _cacheMgrThread;
        private bool _stopCacheThread;
        private TimeSpan _expireTimespan;
        private TimeSpan _threadCycleTimeSpan;

        public MonitorCache(string name)
        {
            _cacheName = name;
            _items = new ConcurrentDictionary<string, MonitorCacheItem>();
            _cacheMgrThread = new Thread(ManageCache) { IsBackground = true };
            // Entries expire after 14 minutes but the sweep runs every 15, so an expired entry can
            // stay in the dictionary for up to about 29 minutes after it was added.
            _expireTimespan = TimeSpan.FromMinutes(14);
            _threadCycleTimeSpan = TimeSpan.FromMinutes(15);
            _stopCacheThread = false;
            _cacheMgrThread.Start();
        }

        /// <summary>
        /// Gets a cached item from the cache.
        /// </summary>
        /// <param name="key">The item's key.</param>
        /// <returns></returns>
        public MonitorCacheItem GetCachedItem(string key)
        {
            MonitorCacheItem result = null;
            _items.TryGetValue(key, out result);
            // An entry past its expiry that the sweep has not removed yet counts as missing.
            if (result != null && result.IsExpired())
                result = null;

            return result;
        }

        /// <summary>
        /// Adds a value to the cache.
        /// </summary>
        /// <param name="value">The cache item's value, also used as its key.</param>
        /// <param name="result">The check result to cache.</param>
        /// <returns></returns>
        public bool AddCacheItem(string value, MonitorService.CheckResult result)
        {
            bool success = false;

            try
            {
                MonitorCacheItem item = new MonitorCacheItem(value, result, _expireTimespan);
                // A repeat value replaces the earlier result and its expiry.
                _items[value] = item;
                success = true;
            }
            catch (Exception ex)
            {
                Diagnostic.Debug("MonitorCache: Exception: " + ex);
            }

            return success;
        }

        /// <summary>
        /// Shuts down the cache management thread.
        /// </summary>
        public void ShutdownCache()
        {
            // Clearing here runs before the thread has stopped; a sweep already running simply
            // finds fewer entries.
            _stopCacheThread = true;
            _items.Clear();
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void ResetCache()
        {
            _items.Clear();
        }

        /// <summary>
        /// Manages the cache and deletes entries as they expire.
        /// </summary>
        private void ManageCache()
        {
            while (!_stopCacheThread)
            {
                if (_items != null && _items.Count > 0)
                {
                    // Enumerating a ConcurrentDictionary while removing from it does not throw;
                    // the loop works on a moving view and may or may not see entries added during
                    // the sweep.
                    foreach (var pair in _items)
                    {
                        var item = pair.Value;
                        if (item != null)
                        {
                            if (item.IsExpired())
                            {
                                _items.TryRemove(pair.Key, out item);
                            }
                        } else
                        {
                            // Null values are dropped along with expired ones, so a sweep leaves
                            // only live, non-null items.
                            _items.TryRemove(pair.Key, out item);
                        }
                    }
                }

                // The stop flag is only checked between sleeps, so ShutdownCache can take up to
                // one full cycle of 15 minutes to end this thread; as a background thread it
                // does not keep the process alive meanwhile.
                Thread.Sleep(_threadCycleTimeSpan);
            }
        }
    }
}
