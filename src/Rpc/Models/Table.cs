/*
 * Table linked to an order, serialized as its id and its number.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class Table
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("number")]
		public int Number { get; set; }

		public Table(Guid id, int number)
        {
			Id = id;
			Number = number;
		}
	}
}
