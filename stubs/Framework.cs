/*
 * Stand-in for the CMS host's framework: module attributes, the initialization engine, the object
 * cache, the type scanner, and the host module that registers the host's own services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EPiServer.Data.Dynamic;
using EPiServer.Events.Clients;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.TypeScanner;
using EPiServer.ServiceLocation;
using EPiServer.ServiceLocation.Internal;
using StructureMap;
using StructureMap.Pipeline;

namespace EPiServer.Framework
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleDependencyAttribute : Attribute
	{
		public ModuleDependencyAttribute(params Type[] dependencies)
		{
			Dependencies = dependencies;
		}

		public Type[] Dependencies { get; }
	}
}

namespace EPiServer.Framework.Initialization
{
	public interface IInitializableModule
	{
		void Initialize(InitializationEngine context);
		void Uninitialize(InitializationEngine context);
	}

	public interface IConfigurableModule : IInitializableModule
	{
		void ConfigureContainer(ServiceConfigurationContext context);
	}

	/// <summary>
	/// Scans the assemblies that reference the host (and the host itself), configures the container
	/// through every module in dependency order, sets ServiceLocator.Current and initializes the
	/// modules.
	/// </summary>
	public class InitializationEngine
	{
		private class TypeScannerLookup : ITypeScannerLookup
		{
			public IEnumerable<Type> AllTypes { get; set; }
		}

		public void Initialize()
		{
			var domain = AppDomain.CurrentDomain;
			foreach (var file in Directory.GetFiles(Path.Combine(domain.BaseDirectory, domain.RelativeSearchPath ?? ""), "*.dll"))
			{
				try { Assembly.Load(AssemblyName.GetAssemblyName(file)); }
				catch (Exception) { } // native or unloadable files are not scanned
			}

			var host = typeof(InitializationEngine).Assembly;
			var types = domain.GetAssemblies()
				.Where(a => a == host || a.GetReferencedAssemblies().Any(r => r.Name == host.GetName().Name))
				.SelectMany(a => a.GetTypes()).ToList();

			var modules = new List<IInitializableModule>();
			void AddModule(Type type)
			{
				if (modules.Any(m => m.GetType() == type))
					return;
				foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(a => a.Dependencies))
					AddModule(dependency);
				modules.Add((IInitializableModule)Activator.CreateInstance(type));
			}
			foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IInitializableModule).IsAssignableFrom(t)))
				AddModule(type);

			var container = new Container(r =>
			{
				r.For<ITypeScannerLookup>().Use(new TypeScannerLookup { AllTypes = types });
				foreach (var type in types)
				{
					foreach (var service in type.GetCustomAttributes<ServiceConfigurationAttribute>())
						r.For(service.ServiceType).Use(type);
					if (type.IsDefined(typeof(OptionsAttribute), true))
						r.For(type, Lifecycles.Singleton).Use(type);
				}
			});
			var context = new ServiceConfigurationContext { Services = new StructureMapConfiguration(container) };
			foreach (var module in modules.OfType<IConfigurableModule>())
				module.ConfigureContainer(context);
			context.Complete();

			ServiceLocator.Current = context.Services;
			foreach (var module in modules)
				module.Initialize(this);
		}
	}
}

namespace EPiServer.Framework.Cache
{
	public interface ISynchronizedObjectInstanceCache
	{
		object Get(string key);
		void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
		void Remove(string key);
	}

	/// <summary>
	/// Empty: the entry stays until it is removed.
	/// </summary>
	public class CacheEvictionPolicy
	{
		public static readonly CacheEvictionPolicy Empty = new CacheEvictionPolicy();
	}

	/// <summary>
	/// In-memory cache of this server only.
	/// </summary>
	internal class ObjectInstanceCache : ISynchronizedObjectInstanceCache
	{
		private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

		public object Get(string key) => _items.TryGetValue(key, out var value) ? value : null;

		public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy) => _items[key] = value;

		public void Remove(string key) => _items.TryRemove(key, out _);
	}
}

namespace EPiServer.Framework.TypeScanner
{
	public interface ITypeScannerLookup
	{
		IEnumerable<Type> AllTypes { get; }
	}
}

namespace EPiServer.Framework.Localization
{
	[Options]
	public class LocalizationOptions
	{
	}
}

namespace EPiServer.Web
{
	/// <summary>
	/// Registers the host's own services: one cache, one data store factory and one event registry.
	/// </summary>
	public class InitializationModule : IConfigurableModule
	{
		public void ConfigureContainer(ServiceConfigurationContext context)
		{
			context.Services.Container.Configure(r =>
			{
				r.For<ISynchronizedObjectInstanceCache>().Use(new ObjectInstanceCache());
				r.For<DynamicDataStoreFactory>().Use(new DynamicDataStoreFactory());
				r.For<IEventRegistry>().Use(new EventRegistry());
			});
		}

		public void Initialize(InitializationEngine context)
		{
		}

		public void Uninitialize(InitializationEngine context)
		{
		}
	}
}
