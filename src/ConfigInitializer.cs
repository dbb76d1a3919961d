/*
 * Registers, once the container is configured, a configure callback for every options class the
 * resolver finds, so each options instance can get a stored override. ConfigurationComplete builds
 * the callback with LoadCustomOptions and passes it to a generic Configure call made by
 * reflection. The callback first records the untouched instance as the JSON default snapshot, then
 * copies an active override's properties onto it. Recording first is what later lets a deleted or
 * disabled override fall back to the original values.
 */
using System;
using System.Linq;
using EPiServer.Framework;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.ServiceLocation.Internal;
using StructureMap;

namespace EPiServer.Labs.ConfigurationManager
{
	[ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
	public class ConfigInitializer : IConfigurableModule, IInitializableModule
	{
		public void Initialize(InitializationEngine context)
		{
		}

		public void Uninitialize(InitializationEngine context)
		{
		}

		public void ConfigureContainer(ServiceConfigurationContext context)
		{
			// Registration runs when configuration completes, because the options types are found
			// through container services that are read only at that point.
			context.ConfigurationComplete += ConfigurationComplete;
		}

		private void ConfigurationComplete(object sender, ServiceConfigurationEventArgs e)
		{
			// Invoked below with two arguments, so the method taken here must accept the services
			// and an Action.
			var genericConfigureMethod = typeof(ServiceConfigurationProviderExtensions).GetMethods().FirstOrDefault(x => x.Name == "Configure");

			// The cast only succeeds when the services are backed by StructureMap.
			var structureMapConfig = (StructureMapConfiguration) ((ServiceConfigurationContext) sender).Services;
			var container = structureMapConfig.Container;
			var optionsClassLookup = container.GetInstance<EPiServer.Framework.TypeScanner.ITypeScannerLookup>();
			var synchronizedCache = container.GetInstance<ISynchronizedObjectInstanceCache>();
			var optionsResolver = new OptionsResolver(optionsClassLookup, synchronizedCache);
			var typesWithOptions = optionsResolver.GetOptions();
			foreach (var optionsType in typesWithOptions)
			{
				genericConfigureMethod.MakeGenericMethod(optionsType).Invoke(null, new object[]
				{
					e.Services,
					LoadCustomOptions(optionsType)
				});
			}
		}

		private static Action<object> LoadCustomOptions(Type objectType)
		{
			return options =>
			{
				// TryAdd keeps the first snapshot, so this records values from before any override
				// is copied in.
				DefaultOptionsResolver.Add(objectType.AssemblyQualifiedName, options);
				var customOptions = ServiceLocator.Current.GetInstance<ISavedOptionsRepository>().Load(objectType.AssemblyQualifiedName);
				if (customOptions == null || !customOptions.Active || !customOptions.IsValid)
				{
					return;
				}

				// Only active, valid overrides are applied. A missing, disabled or invalid row leaves
				// the instance as configured.
				PropertyRewriter.RewritePublicProperties(customOptions.Options, options);
			};
		}
	}
}
