/*
 * Contract for storing option overrides per options class, keyed by assembly-qualified name. It is
 * implemented by the store-backed repository and its caching wrapper.
 */
using System.Collections.Generic;
namespace EPiServer.Labs.ConfigurationManager
{
	public interface ISavedOptionsRepository
	{
		IEnumerable<SavedOptionsInfo> LoadAll();
		SavedOptionsInfo Load(string assemblyQualifiedName);
		void Delete(string assemblyQualifiedName);
		void Save(string assemblyQualifiedName, object options, string userName);
		void SetEnabled(string assemblyQualifiedName, bool active);
	}
}
