/*
 * Order snapshot returned by GET_TABLE_ORDERS. It holds the sums, number and times plus lists of
 * items, discounts, tables, payments and combos and a single waiter, each under the lower-case
 * JSON name in its attribute. Values are set only through the one twelve-argument constructor.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class Order
    {
		[JsonProperty("id")]
		public Guid Id { get; set; }
 
		[JsonProperty("fullSum")]
		public decimal FullSum { get; set; }
		
		[JsonProperty("number")]
		public int Number { get; set; }

		[JsonProperty("openTime")]
		public DateTime OpenTime { get; set; }

		/// <summary>
		/// Null when the order has no bill time, and then written as JSON null.
		/// </summary>
		[JsonProperty("billTime")]
		public DateTime? BillTime { get; set; }

		[JsonProperty("items")]
		public List<Item> Items { get; set; }

		[JsonProperty("discounts")]
		public List<Discount> Discounts { get; set; }

		[JsonProperty("waiter")]
		public Waiter Waiter { get; set; }

		[JsonProperty("tables")]
		public List<Table> Tables { get; set; }

		[JsonProperty("payments")]
		public List<Payment> Payments { get; set; }

		[JsonProperty("combos")]
		public List<Combo> Combos { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

		/// <summary>
		/// Arguments are positional in property order, so fullSum comes before number and resultSum
		/// comes last; swapping the two decimal sums would still compile.
		/// </summary>
		public Order(Guid id, decimal fullSum, int number, DateTime openTime, DateTime? billTime, List<Item> items, List<Discount> discounts, Waiter waiter, List<Table> tables, List<Payment> payments, List<Combo> combos, decimal resultSum)
        {
			Id = id;
			FullSum = fullSum;
			Number = number;
			OpenTime = openTime;
			BillTime = billTime;
			Items = items;
			Discounts = discounts;
			Waiter = waiter;
			Tables = tables;
			Payments = payments;
			Combos = combos;
			ResultSum = resultSum;
        }
	}
}
