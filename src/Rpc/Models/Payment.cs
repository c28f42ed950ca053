/*
 * One payment already made on an order, serialized as its id and sum.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class Payment
    {
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("sum")]
		public decimal Sum { get; set; }

        public Payment(Guid id, decimal sum)
        {
			Id = id;
			Sum = sum;
        }
    }
}
