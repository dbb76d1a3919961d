/*
 * Stand-in for the CMS host's service location: the attributes, the locator and the configuration
 * context that the add-on calls, over the real StructureMap container.
 */
using System;
using EPiServer.ServiceLocation.Internal;
using StructureMap;

namespace EPiServer.ServiceLocation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ServiceConfigurationAttribute : Attribute
	{
		public ServiceConfigurationAttribute(Type serviceType)
		{
			ServiceType = serviceType;
		}

		public Type ServiceType { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class OptionsAttribute : Attribute
	{
	}

	public struct Injected<T>
	{
		public T Service => ServiceLocator.Current.GetInstance<T>();
	}

	public interface IServiceLocator
	{
		T GetInstance<T>();
		object GetInstance(Type serviceType);
	}

	public static class ServiceLocator
	{
		public static IServiceLocator Current { get; set; }
	}

	public class ServiceConfigurationEventArgs : EventArgs
	{
		public StructureMapConfiguration Services { get; set; }
	}

	public class ServiceConfigurationContext
	{
		public StructureMapConfiguration Services { get; set; }

		public event EventHandler<ServiceConfigurationEventArgs> ConfigurationComplete;

		internal void Complete()
		{
			ConfigurationComplete?.Invoke(this, new ServiceConfigurationEventArgs { Services = Services });
		}
	}

	public static class ServiceConfigurationProviderExtensions
	{
		/// <summary>
		/// Runs configure on each instance of T when the container creates it.
		/// </summary>
		public static void Configure<T>(this StructureMapConfiguration services, Action<T> configure) where T : class
		{
			services.Container.Configure(r => r.For<T>().OnCreationForAll("Configure " + typeof(T).Name, configure));
		}
	}
}

namespace EPiServer.ServiceLocation.Internal
{
	public class StructureMapConfiguration : IServiceLocator
	{
		public StructureMapConfiguration(IContainer container)
		{
			Container = container;
		}

		public IContainer Container { get; }

		public T GetInstance<T>() => Container.GetInstance<T>();

		public object GetInstance(Type serviceType) => Container.GetInstance(serviceType);
	}
}
