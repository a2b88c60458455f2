// Stands in for the VelraTro platform, which is not here: its cache, kept in memory.
using System.Threading.Tasks;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.Caching.Memory;

namespace Microsoft.Extensions.Caching
{
    /// <summary>
    /// Stores values under keys, reads them back and drops them.
    /// </summary>
    public interface ICache
    {
        Task StoreAsync<T>(string key, T value);

        Task<T> GetAsync<T>(string key);

        Task RemoveAsync(string key);
    }
}

namespace VelraTro.Caching.Abstractions
{
    /// <summary>
    /// ICache on a memory cache; entries stay until they are removed.
    /// </summary>
    public class MemoryCacheStore : ICache
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheStore(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public Task StoreAsync<T>(string key, T value)
        {
            _memoryCache.Set(key, value);
            return Task.CompletedTask;
        }

        public Task<T> GetAsync<T>(string key)
        {
            return Task.FromResult(_memoryCache.Get<T>(key));
        }

        public Task RemoveAsync(string key)
        {
            _memoryCache.Remove(key);
            return Task.CompletedTask;
        }
    }
}
