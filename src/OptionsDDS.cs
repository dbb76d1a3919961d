/*
 * Dynamic data store row for one override: the indexed class name, the JSON text, the active flag
 * and the save metadata.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using System;

namespace EPiServer.Labs.ConfigurationManager
{
	[EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
	public class OptionsDDS : IDynamicData
	{
		public Identity Id { get; set; }

		[EPiServerDataIndex]
		public string OptionsClassName { get; set; }

		/// <summary>
		/// New rows start active, so the first save enables the override.
		/// </summary>
		public bool Active { get; set; } = true;
		public string UserName { get; set; }
		public DateTime SaveDate { get; set; }

		public string SerializedOptions { get; set; }
	}
}
