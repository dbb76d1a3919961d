/*
 * Wraps Newtonsoft.Json for the override text: output is indented, and input must name every
 * property of every object it contains.
 */
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace EPiServer.Labs.ConfigurationManager
{
	public class RequireObjectPropertiesContractResolver : DefaultContractResolver
	{
		protected override JsonObjectContract CreateObjectContract(Type objectType)
		{
			var contract = base.CreateObjectContract(objectType);
			// Required.Always rejects JSON that leaves out a property or sets one to null, so a
			// partial override fails to deserialize.
			contract.ItemRequired = Required.Always;

			return contract;
		}
	}

	public class Json
	{
		public static object Deserialize(string text, Type type)
		{
			return JsonConvert.DeserializeObject(text, type, new JsonSerializerSettings { ContractResolver = new RequireObjectPropertiesContractResolver() });
		}

		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value, Formatting.Indented);
		}
	}


}
