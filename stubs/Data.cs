/*
 * Stand-in for the CMS host's dynamic data store: each store keeps its rows as JSON in one file under
 * the folder that the app domain's "DataDirectory" setting names (else App_Data under the base
 * directory), so the rows survive a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPiServer.ServiceLocation;
using Newtonsoft.Json.Linq;

namespace EPiServer.Data
{
	public class Identity
	{
		public Guid ExternalId { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class EPiServerDataStoreAttribute : Attribute
	{
		public bool AutomaticallyCreateStore { get; set; }
		public bool AutomaticallyRemapStore { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class EPiServerDataIndexAttribute : Attribute
	{
	}
}

namespace EPiServer.Data.Dynamic
{
	public interface IDynamicData
	{
		Identity Id { get; set; }
	}

	[Options]
	public class DynamicDataStoreOptions
	{
	}

	public class DynamicDataStoreFactory
	{
		private static string PathOf(Type type)
		{
			var folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
			return Path.Combine(folder, type.FullName + ".json");
		}

		/// <summary>
		/// Null until CreateStore made the store.
		/// </summary>
		public DynamicDataStore GetStore(Type type)
		{
			return File.Exists(PathOf(type)) ? new DynamicDataStore(PathOf(type)) : null;
		}

		public DynamicDataStore CreateStore(Type type)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(PathOf(type)));
			File.WriteAllText(PathOf(type), "{}");
			return new DynamicDataStore(PathOf(type));
		}
	}

	/// <summary>
	/// Rows are keyed by their identity and read anew on each call, so callers get copies.
	/// </summary>
	public class DynamicDataStore
	{
		private static readonly object Lock = new object();
		private readonly string _path;

		internal DynamicDataStore(string path)
		{
			_path = path;
		}

		public IEnumerable<T> Items<T>()
		{
			lock (Lock)
				return JObject.Parse(File.ReadAllText(_path)).Properties().Select(p => p.Value.ToObject<T>()).ToList();
		}

		public Identity Save(object value)
		{
			var data = (IDynamicData)value;
			lock (Lock)
			{
				data.Id = data.Id ?? new Identity { ExternalId = Guid.NewGuid() };
				var rows = JObject.Parse(File.ReadAllText(_path));
				rows[data.Id.ExternalId.ToString()] = JObject.FromObject(value);
				File.WriteAllText(_path, rows.ToString());
			}
			return data.Id;
		}

		public void Delete(Identity id)
		{
			lock (Lock)
			{
				var rows = JObject.Parse(File.ReadAllText(_path));
				rows.Remove(id.ExternalId.ToString());
				File.WriteAllText(_path, rows.ToString());
			}
		}
	}
}

namespace EPiServer.DataAbstraction.RuntimeModel.Internal
{
	[Options]
	public class ContentModelOptions
	{
	}
}
