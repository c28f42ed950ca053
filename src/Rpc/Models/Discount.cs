/*
 * Discount applied to an order, serialized as its id plus a flag saying whether it is a
 * flexible-sum discount.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class Discount
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("discountByFlexibleSum")]
		public bool DiscountByFlexibleSum { get; set; }

        public Discount(Guid id, bool discountByFlexibleSum)
        {
			Id = id;
			DiscountByFlexibleSum = discountByFlexibleSum;
		}
	}
}
