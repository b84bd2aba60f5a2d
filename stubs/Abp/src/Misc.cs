// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Runtime.Caching (in-memory caches by name),
// Abp.Net.Mail (the e-mail setting names) and Abp's GUID generator.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Abp.Dependency;

namespace Abp.Runtime.Caching
{
    public interface ICache
    {
        string Name { get; }
        object GetOrDefault(string key);
        void Set(string key, object value, TimeSpan? slidingExpireTime = null);
        void Remove(string key);
        void Clear();
    }

    public interface ITypedCache<TKey, TValue>
    {
        string Name { get; }
        TValue Get(TKey key, Func<TKey, TValue> factory);
        Task<TValue> GetAsync(TKey key, Func<TKey, Task<TValue>> factory);
        TValue GetOrDefault(TKey key);
        Task<TValue> GetOrDefaultAsync(TKey key);
        void Set(TKey key, TValue value, TimeSpan? slidingExpireTime = null);
        Task SetAsync(TKey key, TValue value, TimeSpan? slidingExpireTime = null);
        void Remove(TKey key);
        Task RemoveAsync(TKey key);
        void Clear();
    }

    public interface ICacheManager
    {
        ICache GetCache(string name);
    }

    /// <summary>Keeps each named cache in process memory.</summary>
    public class CacheManager : ICacheManager, ISingletonDependency
    {
        private readonly ConcurrentDictionary<string, ICache> _caches = new ConcurrentDictionary<string, ICache>();
        public ICache GetCache(string name) => _caches.GetOrAdd(name, n => new MemoryCache(n));

        private class MemoryCache : ICache
        {
            private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();
            public string Name { get; }
            public MemoryCache(string name) { Name = name; }
            public object GetOrDefault(string key) => _items.TryGetValue(key, out var value) ? value : null;
            /// <summary>
            /// The sliding expiry is ignored, so items stay until they are removed or cleared,
            /// whereas the library's memory cache expires them (sliding, one hour by default).
            /// </summary>
            public void Set(string key, object value, TimeSpan? slidingExpireTime = null) => _items[key] = value;
            public void Remove(string key) => _items.TryRemove(key, out _);
            public void Clear() => _items.Clear();
        }
    }

    public static class CacheManagerExtensions
    {
        public static ITypedCache<TKey, TValue> GetCache<TKey, TValue>(this ICacheManager cacheManager, string name)
            => new TypedCacheWrapper<TKey, TValue>(cacheManager.GetCache(name));
    }

    internal class TypedCacheWrapper<TKey, TValue> : ITypedCache<TKey, TValue>
    {
        private readonly ICache _cache;
        public TypedCacheWrapper(ICache cache) { _cache = cache; }
        public string Name => _cache.Name;

        /// <summary>
        /// There is no lock here, so two callers that miss the same key can both run the factory;
        /// the library's cache locks around this check.
        /// </summary>
        public TValue Get(TKey key, Func<TKey, TValue> factory)
        {
            var value = _cache.GetOrDefault(key.ToString());
            if (value is TValue typed) return typed;
            typed = factory(key);
            _cache.Set(key.ToString(), typed);
            return typed;
        }

        public async Task<TValue> GetAsync(TKey key, Func<TKey, Task<TValue>> factory)
        {
            var value = _cache.GetOrDefault(key.ToString());
            if (value is TValue typed) return typed;
            typed = await factory(key);
            _cache.Set(key.ToString(), typed);
            return typed;
        }

        public TValue GetOrDefault(TKey key) => _cache.GetOrDefault(key.ToString()) is TValue typed ? typed : default(TValue);
        public Task<TValue> GetOrDefaultAsync(TKey key) => Task.FromResult(GetOrDefault(key));
        public void Set(TKey key, TValue value, TimeSpan? slidingExpireTime = null) => _cache.Set(key.ToString(), value, slidingExpireTime);
        public Task SetAsync(TKey key, TValue value, TimeSpan? slidingExpireTime = null) { Set(key, value, slidingExpireTime); return Task.FromResult(0); }
        public void Remove(TKey key) => _cache.Remove(key.ToString());
        public Task RemoveAsync(TKey key) { Remove(key); return Task.FromResult(0); }
        public void Clear() => _cache.Clear();
    }
}

namespace Abp.Net.Mail
{
    public static class EmailSettingNames
    {
        public const string DefaultFromAddress = "Abp.Net.Mail.DefaultFromAddress";
        public const string DefaultFromDisplayName = "Abp.Net.Mail.DefaultFromDisplayName";

        public static class Smtp
        {
            public const string Host = "Abp.Net.Mail.Smtp.Host";
            public const string Port = "Abp.Net.Mail.Smtp.Port";
            public const string UserName = "Abp.Net.Mail.Smtp.UserName";
            public const string Password = "Abp.Net.Mail.Smtp.Password";
            public const string Domain = "Abp.Net.Mail.Smtp.Domain";
            public const string EnableSsl = "Abp.Net.Mail.Smtp.EnableSsl";
            public const string UseDefaultCredentials = "Abp.Net.Mail.Smtp.UseDefaultCredentials";
        }
    }
}

namespace Abp
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>GUIDs whose ending bytes follow time, so SQL Server indexes stay ordered.</summary>
    public class SequentialGuidGenerator : IGuidGenerator
    {
        public static SequentialGuidGenerator Instance { get; } = new SequentialGuidGenerator();
        private static readonly System.Security.Cryptography.RandomNumberGenerator Rng = System.Security.Cryptography.RandomNumberGenerator.Create();

        /// <summary>
        /// This always builds the layout with the time in the ending bytes, whereas the library's
        /// generator picks its layout from a database type setting.
        /// </summary>
        public Guid Create()
        {
            var randomBytes = new byte[10];
            Rng.GetBytes(randomBytes);
            var timestampBytes = BitConverter.GetBytes(DateTime.UtcNow.Ticks / 10000L);
            if (BitConverter.IsLittleEndian) Array.Reverse(timestampBytes);
            var guidBytes = new byte[16];
            Buffer.BlockCopy(randomBytes, 0, guidBytes, 0, 10);
            Buffer.BlockCopy(timestampBytes, 2, guidBytes, 10, 6);
            return new Guid(guidBytes);
        }
    }
}
