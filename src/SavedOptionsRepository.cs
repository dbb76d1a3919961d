/*
 * Stores one OptionsDDS row per options class in the dynamic data store, holding the override as
 * JSON along with the user, save time and active flag. Parse turns a row into SavedOptionsInfo. It
 * deserializes against the named type, and a failure gives IsValid false and null Options instead
 * of an exception. Save and SetEnabled read and then write the row inside an instance lock. Delete
 * takes the lock only for the delete itself, and reads do not take it at all. Rows are matched by
 * OptionsClassName, and a lookup returns the first match.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Labs.ConfigurationManager
{
	/// <summary>
	/// Registered under its concrete type, which is the type CachedRepository takes as a
	/// constructor argument.
	/// </summary>
	[ServiceConfiguration(typeof(SavedOptionsRepository))]
	public class SavedOptionsRepository : ISavedOptionsRepository
	{
		private readonly DynamicDataStoreFactory _dataStoreFactory;
		/// <summary>
		/// Guards the read-then-write in Save and SetEnabled, but only within this repository
		/// instance.
		/// </summary>
		private readonly object _lock = new object();

		public SavedOptionsRepository(DynamicDataStoreFactory dataStoreFactory)
		{
			_dataStoreFactory = dataStoreFactory;
		}

		private SavedOptionsInfo Parse(OptionsDDS optionsDds)
		{
			object options;
			return new SavedOptionsInfo
			{
				OptionsClass = optionsDds.OptionsClassName,
				Active = optionsDds.Active,
				SaveDate = optionsDds.SaveDate,
				UserName = optionsDds.UserName,

				IsValid = Deserialize(optionsDds.OptionsClassName, optionsDds.SerializedOptions, out options),
				Options = options,
			};
		}

		public IEnumerable<SavedOptionsInfo> LoadAll()
		{
			// ToList reads all rows first, so Parse and its deserialization run in memory.
			return GetStore()
				.Items<OptionsDDS>()
				.ToList()
				.Select(Parse);
		}

		private bool Deserialize(string assemblyQualifiedName, string serializedValue, out object deserializedObject)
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

		private OptionsDDS LoadOptionsDDS(string assemblyQualifiedName)
		{
			return GetStore()
				.Items<OptionsDDS>()
				.FirstOrDefault(x => x.OptionsClassName == assemblyQualifiedName);
		}
		public SavedOptionsInfo Load(string assemblyQualifiedName)
		{
			var options = LoadOptionsDDS(assemblyQualifiedName);
			if (options == null)
			{
				return null;
			}

			return Parse(options);
		}

		public void Delete(string assemblyQualifiedName)
		{
			var options = LoadOptionsDDS(assemblyQualifiedName);
			if (options == null)
				return;

			lock (_lock)
			{
				GetStore().Delete(options.Id);
			}
		}

		public void Save(string assemblyQualifiedName, object options, string userName)
		{
			var serialized = Json.Serialize(options);

			lock (_lock)
			{
				// A new row starts Active through the OptionsDDS default. An existing row keeps
				// its flag, so saving does not re-enable a disabled override.
				var savedOptions = LoadOptionsDDS(assemblyQualifiedName) ?? new OptionsDDS { OptionsClassName = assemblyQualifiedName };
				// Local server time.
				savedOptions.SaveDate = DateTime.Now;
				savedOptions.SerializedOptions = serialized;
				savedOptions.UserName = userName;

				GetStore().Save(savedOptions);
			}
		}

		public void SetEnabled(string assemblyQualifiedName, bool active)
		{
			lock (_lock)
			{
				var options = LoadOptionsDDS(assemblyQualifiedName);
				if (options == null)
				{
					return;
				}

				options.Active = active;
				GetStore().Save(options);
			}
		}

		private DynamicDataStore GetStore()
		{
			// The store is created on first use if it does not exist yet.
			return _dataStoreFactory.GetStore(typeof(OptionsDDS)) ?? _dataStoreFactory.CreateStore(typeof(OptionsDDS));
		}
	}
}
