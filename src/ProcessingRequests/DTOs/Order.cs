/*
 * Holds an order snapshot for JSON transfer with Newtonsoft.Json: its id and number, full and
 * result sums, open and bill times, items, discounts, waiter, tables, payments and combos.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs
{
    public class Order
    {
        /// <summary>
        /// Stores each argument in the property of the same name as given, with no checks; the
        /// lists are the caller's own list objects.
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
        /// <summary>
        /// The JSON keys are fixed by JsonProperty, so renaming a C# property does not change the
        /// wire format.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }

        [JsonProperty("number")]
        public int Number { get; set; }

        [JsonProperty("openTime")]
        public DateTime OpenTime { get; set; }

        /// <summary>
        /// Nullable, so an order without a bill time has no BillTime value and serializes it as
        /// null.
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
    }
}
