// Stand-in for nopCommerce (the host): the static cache, in memory, and the locker, in process.
using System.Collections.Concurrent;

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }

        /// <summary>Minutes</summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);

        Task ClearAsync();
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        protected readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new();

        /// <summary>
        /// Each parameter goes to string.Format as it is, so an entity is written through its
        /// ToString and a null as an empty string. nopCommerce's own manager first turns an entity
        /// into its Id, a null into the text "null" and a decimal into invariant text. Keys built
        /// here can therefore differ from the host's for the same arguments.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow)
                return (T)item.Value;

            var value = await acquire();
            if (key.CacheTime > 0 && value is not null)
                _items[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));

            return value;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            var formatted = prefixParameters.Length > 0 ? string.Format(prefix, prefixParameters) : prefix;
            foreach (var key in _items.Keys.Where(k => k.StartsWith(formatted, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _items.Clear();
            return Task.CompletedTask;
        }
    }

    public interface ILocker
    {
        Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval,
            Func<CancellationToken, Task> action, CancellationTokenSource cancellationTokenSource = default);

        Task<bool> IsTaskRunningAsync(string key);

        Task CancelTaskAsync(string key, TimeSpan expirationTime);
    }

    /// <summary>
    /// Locks held in this process: a key is taken while its action runs, renewed by the heartbeat.
    /// </summary>
    public class InProcessLocker : ILocker
    {
        protected static readonly ConcurrentDictionary<string, Lease> _leases = new();

        protected class Lease
        {
            public DateTime ExpiresUtc;
            public CancellationTokenSource Cancellation;
        }

        public async Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval,
            Func<CancellationToken, Task> action, CancellationTokenSource cancellationTokenSource = default)
        {
            using var cancellation = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            var lease = new Lease { ExpiresUtc = DateTime.UtcNow.Add(expirationTime), Cancellation = cancellation };

            var current = _leases.GetOrAdd(key, lease);
            if (current != lease)
            {
                if (current.ExpiresUtc > DateTime.UtcNow || !_leases.TryUpdate(key, lease, current))
                    return;
            }

            using var heartbeat = new Timer(_ => lease.ExpiresUtc = DateTime.UtcNow.Add(expirationTime), null, heartbeatInterval, heartbeatInterval);
            try
            {
                await action(cancellation.Token);
            }
            finally
            {
                _leases.TryRemove(new KeyValuePair<string, Lease>(key, lease));
            }
        }

        public Task<bool> IsTaskRunningAsync(string key) =>
            Task.FromResult(_leases.TryGetValue(key, out var lease) && lease.ExpiresUtc > DateTime.UtcNow);

        public Task CancelTaskAsync(string key, TimeSpan expirationTime)
        {
            if (_leases.TryGetValue(key, out var lease))
                lease.Cancellation.Cancel();
            return Task.CompletedTask;
        }
    }
}
