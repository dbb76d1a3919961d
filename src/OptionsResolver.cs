/*
 * Finds the options classes that can be overridden: types marked with the options attribute,
 * excluding four framework assemblies and types that are not public or sit in an .Internal
 * namespace. The result is stored under one cache key with no eviction policy, so later calls take
 * it from the cache. The stored value is the lazy iterator itself, so each enumeration scans the
 * type list again.
 */
using EPiServer.Framework.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Labs.ConfigurationManager
{
	public class OptionsResolver
	{
		private readonly EPiServer.Framework.TypeScanner.ITypeScannerLookup _typeScannerLookup;
		private readonly ISynchronizedObjectInstanceCache _cache;
		private const string CacheKey = "OptionClasses";


		public OptionsResolver(EPiServer.Framework.TypeScanner.ITypeScannerLookup typeScannerLookup, ISynchronizedObjectInstanceCache cache)
		{
			_typeScannerLookup = typeScannerLookup;
			_cache = cache;
		}

		public IEnumerable<Type> GetOptions()
		{
			var result = _cache.Get(CacheKey);
			if (result != null)
			{
				// Returns null if the key holds something that is not an IEnumerable<Type>.
				return result as IEnumerable<Type>;
			}

			var scannedOptions = GetScannedOptions();
			_cache.Insert(CacheKey, scannedOptions, CacheEvictionPolicy.Empty);
			return scannedOptions;
		}

		private IEnumerable<Type> GetScannedOptions()
		{
			foreach (var type in _typeScannerLookup.AllTypes)
			{
				var hasOptionsAttribute = type.GetCustomAttributes(typeof(ServiceLocation.OptionsAttribute), true).Any();
				// Types from these four platform assemblies are excluded even when they carry the
				// attribute.
				var isInOtherOptionsAssemblies = type.Assembly == typeof(Framework.Localization.LocalizationOptions).Assembly
				                                 || type.Assembly == typeof(DataAbstraction.RuntimeModel.Internal.ContentModelOptions).Assembly
				                                 || type.Assembly == typeof(Data.Dynamic.DynamicDataStoreOptions).Assembly
				                                 || type.Assembly == typeof(Events.EventOptions).Assembly;

				// Nested types of non-public classes and namespaces containing ".Internal" are
				// left out.
				var isNotInternalNameSpace = type.IsVisible && !(type.Namespace ?? "").Contains(".Internal");
				if (hasOptionsAttribute && !isInOtherOptionsAssemblies && isNotInternalNameSpace)
				{
					yield return type;
				}
			}
		}
	}
}
