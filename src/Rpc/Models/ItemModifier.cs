/*
 * Modifier on an order item, serialized with its product id as "id" and a group id that may be
 * null.
 */
using System;
using Newtonsoft.Json;


namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class ItemModifier
	{
		[JsonProperty("id")]
		public Guid ProductId { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("price")]
		public decimal Price { get; set; }

		[JsonProperty("resultSum")]
		public decimal ResultSum { get; set; }

		[JsonProperty("groupId")]
		public Guid? GroupId { get; set; }

		[JsonProperty("amount")]
		public decimal Amount { get; set; }

		/// <summary>
		/// Takes amount before resultSum, so positional calls must follow this order, which differs
		/// from Item's constructor.
		/// </summary>
		public ItemModifier(Guid productId, string name, decimal price, decimal amount, decimal resultSum, Guid? groupId)
		{
			ProductId = productId;
			Name = name;
			Price = price;
			Amount = amount;
			ResultSum = resultSum;
			GroupId = groupId;
		}
	}
}
