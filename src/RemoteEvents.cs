/*
 * Carries option changes between servers through the platform event system. Initialize subscribes
 * Raised to a fixed event id. RaiseEvent sends only the assembly-qualified name, with this server's
 * raiser id, made at start. A receiver skips events with its own raiser id. Otherwise it reloads
 * the override through the repository and patches the live instance with the active override, or
 * with the default snapshot when the row is missing, disabled or invalid.
 */
using EPiServer.Events;
using EPiServer.Events.Clients;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using System;
using System.Runtime.Serialization;

namespace EPiServer.Labs.ConfigurationManager
{
	[ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
	[ServiceConfiguration(typeof(RemoteEvents))]
	public class RemoteEvents : IInitializableModule
	{
		private static readonly Guid RaiserId = Guid.NewGuid();
		private static readonly Guid EventId = new Guid("888B5C89-9B0F-4E67-A3B0-6E660AB9A60F");

		public void Initialize(InitializationEngine context)
		{
			ServiceLocator.Current.GetInstance<IEventRegistry>().Get(EventId).Raised += Raised;
		}

		private static void Raised(object sender, EventNotificationEventArgs e)
		{
			if (e.RaiserId == RaiserId)
			{
				return;
			}

			var repository = ServiceLocator.Current.GetInstance<ISavedOptionsRepository>();
			// The payload must be an UpdatedOptions, or the cast throws.
			var updatedOptions = (UpdatedOptions)e.Param;

			var type = Type.GetType(updatedOptions.AssemblyQualifiedName, false);
			// Types that cannot be loaded on this server are ignored.
			if (type == null)
			{
				return;
			}

			var savedOptions = repository.Load(updatedOptions.AssemblyQualifiedName);

			// A missing, disabled or invalid override restores the default snapshot.
			PropertyRewriter.PatchCurrent(type, savedOptions != null && savedOptions.Active && savedOptions.IsValid ? savedOptions.Options : DefaultOptionsResolver.Get(updatedOptions.AssemblyQualifiedName));
		}

		public static void RaiseEvent(string assemblyQualifiedName)
		{
			ServiceLocator.Current.GetInstance<IEventRegistry>().Get(EventId).Raise(RaiserId, new UpdatedOptions
			{
				AssemblyQualifiedName = assemblyQualifiedName,
			});
		}

		public void Uninitialize(InitializationEngine context)
		{
		}
	}

	/// <summary>
	/// DataContract and EventsServiceKnownType let the event system serialize this payload.
	/// </summary>
	[DataContract]
	[EventsServiceKnownType]
	public class UpdatedOptions
	{
		[DataMember]
		public string AssemblyQualifiedName { get; set; }
	}
}
