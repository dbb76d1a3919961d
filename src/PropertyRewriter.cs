/*
 * Applies option values by copying public properties onto an existing object. PatchCurrent fetches
 * the live instance of a type from the service locator and overwrites it in place. Patch does the
 * same and then raises a remote event so other servers reload that type.
 */
using EPiServer.Events.Clients;
using EPiServer.ServiceLocation;
using System;
using System.Configuration;
using System.Linq;

namespace EPiServer.Labs.ConfigurationManager
{
	public class PropertyRewriter
	{
		public static void RewritePublicProperties(object source, object target)
		{
			var targetType = target.GetType();

			foreach (var propertyInfo in targetType.GetProperties())
			{
				// Get-only and set-only properties are skipped.
				if (!propertyInfo.CanRead || !propertyInfo.CanWrite)
				{
					continue;
				}


				// The getter comes from the target's type, so the source must be an instance of
				// that type.
				var sourceValue = propertyInfo.GetValue(source);
				propertyInfo.SetValue(target, sourceValue);
			}
		}

		public static void Patch(Type type, object updatedOptions)
		{
			PatchCurrent(type, updatedOptions);

			// Only the type name is broadcast. Receivers read the values themselves from the
			// repository.
			RemoteEvents.RaiseEvent(type.AssemblyQualifiedName);
		}

		public static void PatchCurrent(Type type, object updatedOptions)
		{
			// Takes the generic GetInstance<T>() so it can be closed over a type that is known
			// only at runtime.
			var generic = typeof(IServiceLocator).GetMethods().FirstOrDefault(x => x.Name == "GetInstance" && x.IsGenericMethod);
			var patchedObject = generic.MakeGenericMethod(type).Invoke(ServiceLocator.Current, new object[] { });

			RewritePublicProperties(updatedOptions, patchedObject);
		}
	}
}
