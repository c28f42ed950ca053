/*
 * Combo entry of an order as sent to the client. It holds the combo's id, its source action and
 * program, its amount and price, and a map between two kinds of Guid.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class Combo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("sourceActionId")]
		public Guid SourceActionId { get; set; }

		[JsonProperty("programId")]
		public Guid ProgramId { get; set; }

		[JsonProperty("amount")]
		public int Amount { get; set; }

		[JsonProperty("price")]
		public decimal Price { get; set; }

		/// <summary>
		/// Newtonsoft serializes this as a JSON object whose property names are the key Guids
		/// written as strings.
		/// </summary>
		[JsonProperty("orderRootItemsByGroups")]
		public Dictionary<Guid, Guid> OrderRootItemsByGroups { get; set; }

        public Combo(Guid id, Guid sourceActionId, Guid programId, int amount, decimal price, Dictionary<Guid, Guid> orderRootItemsByGroups)
		{
			Id = id;
			SourceActionId = sourceActionId;
			ProgramId = programId;
			Amount = amount;
			Price = price;
			OrderRootItemsByGroups = orderRootItemsByGroups;
        }
    }
}
