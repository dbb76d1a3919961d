/*
 * Wraps the store-backed repository and is the registered ISavedOptionsRepository that the rest of
 * the code receives. Load caches each found override under a prefixed key with no eviction policy.
 * Every write goes to the store first and then removes that key, so the next Load reads fresh
 * data. LoadAll always reads the store. A missing row is not cached, so looking up an absent
 * override reaches the store every time.
 */
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;

namespace EPiServer.Labs.ConfigurationManager
{
	[ServiceConfiguration(typeof(ISavedOptionsRepository))]
	public class CachedRepository : ISavedOptionsRepository
	{
		private readonly ISavedOptionsRepository _databaseRepository;
		private readonly ISynchronizedObjectInstanceCache _cache;

		public CachedRepository(SavedOptionsRepository databaseRepository, ISynchronizedObjectInstanceCache cache)
		{
			_databaseRepository = databaseRepository;
			_cache = cache;
		}

		private const string CachePrefix = "OptionsRepository";

		public System.Collections.Generic.IEnumerable<SavedOptionsInfo> LoadAll()
		{
			return _databaseRepository.LoadAll();
		}

		public SavedOptionsInfo Load(string assemblyQualifiedName)
		{
			var fromCache = _cache.Get(GetCacheKey(assemblyQualifiedName)) as SavedOptionsInfo;
			if (fromCache != null)
				return fromCache;

			var result = _databaseRepository.Load(assemblyQualifiedName);
			if (result == null)
				return null;

			// With an empty eviction policy, the entry stays until a write removes it or the cache
			// drops it.
			_cache.Insert(GetCacheKey(assemblyQualifiedName), result, CacheEvictionPolicy.Empty);
			return result;
		}

		public void Delete(string assemblyQualifiedName)
		{
			_databaseRepository.Delete(assemblyQualifiedName);
			// Eviction runs after the store write, so a Load that follows cannot cache the old
			// row.
			Evict(assemblyQualifiedName);
		}

		public void Save(string assemblyQualifiedName, object options, string userName)
		{
			_databaseRepository.Save(assemblyQualifiedName, options, userName);
			Evict(assemblyQualifiedName);
		}

		public void SetEnabled(string assemblyQualifiedName, bool active)
		{
			_databaseRepository.SetEnabled(assemblyQualifiedName, active);
			Evict(assemblyQualifiedName);
		}

		private static string GetCacheKey(string assemblyQualifiedName)
		{
			// For example, the name "X, Asm" becomes the key "OptionsRepositoryX, Asm".
			return CachePrefix + assemblyQualifiedName;
		}

		private void Evict(string assemblyQualifiedName)
		{
			_cache.Remove(GetCacheKey(assemblyQualifiedName));
		}
	}
}
