/*
 * Guest as a JSON object with an id and a name, set only through the constructor.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class Guest
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		public Guest(Guid id, string name)
        {
			Id = id;
			Name = name;
		}
	}
}
