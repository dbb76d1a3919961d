/*
 * Keeps a JSON snapshot of each options class's initial values, keyed by assembly-qualified name.
 * Get rebuilds a new object from that snapshot on every call, so callers can change it without
 * touching the stored defaults.
 */
using System;
using System.Collections.Concurrent;

namespace EPiServer.Labs.ConfigurationManager
{
	static class DefaultOptionsResolver
	{
		public static object Get(string type)
		{
			string serializedValue;
			if (!_defaultOptions.TryGetValue(type, out serializedValue))
			{
				// Null for an unseen key, an unknown type, or JSON that fails to deserialize.
				// Callers then patch with null.
				return null;
			}
			object result;
			if (!Deserialize(type, serializedValue, out result))
			{
				return null;
			}
			return result;
		}

		private static ConcurrentDictionary<string, string> _defaultOptions = new ConcurrentDictionary<string, string>();

		public static void Add(string type, object value)
		{
			var serialized = Json.Serialize(value);
			// A second Add for the same name is ignored, so the first captured values win.
			_defaultOptions.TryAdd(type, serialized);
		}

		private static bool Deserialize(string assemblyQualifiedName, string serializedValue, out object deserializedObject)
		{
			try
			{
				var type = Type.GetType(assemblyQualifiedName, false);
				if (type == null)
				{
					deserializedObject = null;
					return false;
				}

				deserializedObject = Json.Deserialize(serializedValue, type);
				return true;
			}
			catch (Exception)
			{
				deserializedObject = null;
				return false;
			}
		}
	}
}
