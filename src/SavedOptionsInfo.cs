/*
 * Read model for one stored override: its metadata plus the deserialized Options. When
 * deserialization failed, IsValid is false and Options is null.
 */
using System;

namespace EPiServer.Labs.ConfigurationManager
{
	public class SavedOptionsInfo
	{
		public string OptionsClass { get; set; }
		public bool Active { get; set; }
		public string UserName { get; set; }
		public DateTime SaveDate { get; set; }
		public bool IsValid { get; set; }
		public object Options { get; set; }
	}
}
