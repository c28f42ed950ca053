/*
 * Describes one order line as sent to the client. The product id goes out as "id" and the shown
 * name joins product and size. The row id, the bare name and the size object are kept out of the
 * JSON, and modifiers travel as a nested list.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
	public class Item
    {
		[JsonIgnore]
		public Guid? ItemId { get; set; }

		[JsonProperty("id")]
		public Guid ProductId { get; set; }

		[JsonIgnore]
		public string Name { get; set; }

		[JsonIgnore]
		public IProductSize Size { get; set; }

		[JsonIgnore]
		public string SizeName => Size?.Name;

		/// <summary>
		/// Built from Name and SizeName: "Latte" with size "L" gives "Latte L", and with no size or
		/// an empty size name it gives just "Latte". Assigned values are discarded.
		/// </summary>
		[JsonProperty("name")]
		public string FullName // Include ProductSize
		{
			get
            {
				if (!string.IsNullOrEmpty(SizeName))
					return Name + " " + SizeName;
				else
					return Name;
            }
			set
            {

            }
		}

		[JsonProperty("price")]
		public decimal Price { get; set; }

		[JsonProperty("resultSum")]
		public decimal ResultSum { get; set; }

		[JsonProperty("amount")]
		public decimal Amount { get; set; }

		[JsonProperty("modifiers")]
		public List<ItemModifier> Modifiers { get; set; }

        public Item(Guid? itemId, Guid productId, string name, IProductSize size, decimal price, decimal resultSum, decimal amount, List<ItemModifier> itemModifiers)
		{
			ItemId = itemId;
			ProductId = productId;
			Name = name;
			Size = size;
			Price = price;
			Amount = amount;
			Modifiers = itemModifiers;
			ResultSum = resultSum;
		}
    }
}
