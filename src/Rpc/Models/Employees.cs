/*
 * One user entry of the GET_USERS reply, serialized under the names "guid" and "name".
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class Employees
	{
		[JsonProperty("guid")]
		public Guid Guid { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }

		public Employees(Guid guid, string name)
        {
			Guid = guid;
			Name = name;
        }
	}
}
