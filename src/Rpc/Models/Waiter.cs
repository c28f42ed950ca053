/*
 * Waiter of an order, serialized as its id and name.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class Waiter
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		public Waiter(Guid id, string name)
		{
			Id = id;
			Name = name;
		}
	}
}
