/*
 * Stand-in for the CMS host's event system: one event per id, whose Raise calls the Raised handlers
 * in this process only. No other server is reached.
 */
using System;
using System.Collections.Concurrent;
using EPiServer.ServiceLocation;

namespace EPiServer.Events
{
	public class EventNotificationEventArgs : EventArgs
	{
		public EventNotificationEventArgs(Guid raiserId, object param)
		{
			RaiserId = raiserId;
			Param = param;
		}

		public Guid RaiserId { get; }
		public object Param { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class EventsServiceKnownTypeAttribute : Attribute
	{
	}

	[Options]
	public class EventOptions
	{
	}
}

namespace EPiServer.Events.Clients
{
	public interface IEventRegistry
	{
		Event Get(Guid eventId);
	}

	public class Event
	{
		public event EventHandler<EventNotificationEventArgs> Raised;

		public void Raise(Guid raiserId, object param)
		{
			Raised?.Invoke(this, new EventNotificationEventArgs(raiserId, param));
		}
	}

	internal class EventRegistry : IEventRegistry
	{
		private readonly ConcurrentDictionary<Guid, Event> _events = new ConcurrentDictionary<Guid, Event>();

		public Event Get(Guid eventId) => _events.GetOrAdd(eventId, id => new Event());
	}
}
