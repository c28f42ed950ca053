/*
 * Data carriers that Newtonsoft.Json turns into JSON and back, each property bound to a fixed
 * lower-camel-case key by JsonProperty. Most types copy plain values in through their constructor.
 * Item and ItemModifiers also hold front-API objects or product identifiers, marked JsonIgnore so
 * they stay out of the JSON. Item builds its JSON "name" from its product name and size name, and
 * each ItemModifiers entry is filled from an order modifier item.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Common;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs
{
    /// <summary>
    /// Each combo carries its own id, action and program ids, count and price.
    /// OrderRootItemsByGroups maps one Guid to another; Newtonsoft writes such a dictionary as a
    /// JSON object whose keys are the key Guids in string form.
    /// </summary>
    public class Combo
    {
        public Combo(System.Guid id, System.Guid sourceActionId, System.Guid programId, int amount, decimal price, Dictionary<System.Guid, System.Guid> orderRootItemsByGroups)
        {
            Id = id;
            SourceActionId = sourceActionId;
            ProgramId = programId;
            Amount = amount;
            Price = price;
            OrderRootItemsByGroups = orderRootItemsByGroups;
        }
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("sourceActionId")]
        public System.Guid SourceActionId { get; set; }
        [JsonProperty("programId")]
        public System.Guid ProgramId { get; set; }
        [JsonProperty("amount")]
        public int Amount { get; set; }
        [JsonProperty("price")]
        public decimal Price { get; set; }
        [JsonProperty("orderRootItemsByGroups")]
        public Dictionary<System.Guid, System.Guid> OrderRootItemsByGroups { get; set; }
    }
    public class Payment
    {
        public Payment(System.Guid id, decimal sum)
        {
            Id = id;
            Sum = sum;
        }
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }
    public class Table
    {
        public Table(System.Guid id, int number)
        { 
            Id = id;
            Number = number;
        }
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("number")]
        public int Number { get; set; }
    }
    public class Waiter
    {
        public Waiter(System.Guid id, string name)
        {
            Id = id;
            Name = name;
        }
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
    public class Discount
    {
        public Discount(System.Guid id, bool discountByFlexibleSum)
        {
            Id = id;
            DiscountByFlexibleSum = discountByFlexibleSum;
        }
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("discountByFlexibleSum")]
        public bool DiscountByFlexibleSum { get; set; }
    }
    public class Guest
    {
        public Guest(System.Guid id, string name)
        {
            Id = id;
            Name = name;
        }
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
    public class Item
    {
        /// <summary>
        /// ProductId, Name and Size stay readable to the calling code but are left out of the JSON.
        /// Name and Size appear there only merged through FullName.
        /// </summary>
        public Item(System.Guid itemId, System.Guid productId, string name, IProductSize size,
          decimal price, decimal resultSum, decimal amount, List<ItemModifiers> itemModifiers)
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
        [JsonProperty("id")]
        public System.Guid ItemId { get; set; }

        [JsonIgnore]
        public System.Guid ProductId { get; set; }

        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public IProductSize Size { get; set; }

        /// <summary>
        /// Null when Size is null, so an item without a size falls back to its bare Name in
        /// FullName.
        /// </summary>
        [JsonIgnore]
        public string SizeName
        {
            get { return Size?.Name; }
        }

        /// <summary>
        /// Name "Pizza" with size name "Large" gives "Pizza Large". A null Size or an empty size
        /// name gives just "Pizza".
        /// </summary>
        [JsonProperty("name")]
        public string FullName
        {
            get
            {
                if (!string.IsNullOrEmpty(SizeName))
                {
                    return $"{Name} {SizeName}";
                }
                return Name;
            }
            set
            {
                fullName = value;
            }
        }
        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("modifiers")]
        public List<ItemModifiers> Modifiers { get; set; }

        private string fullName;
    }
    public class ItemModifiers
    {
        /// <summary>
        /// Reads modif.Product without a null check, so the modifier must have a product. Price,
        /// Amount and ResultSum are copied as the modifier reports them.
        /// </summary>
        public ItemModifiers(IOrderModifierItem modif) 
        {
            ItemId = modif.Id;
            ProductId = modif.Product.Id;
            Name = modif.Product.Name;
            Price = modif.Price;
            Amount = modif.Amount;
            ResultSum = modif.ResultSum;
            // The null-conditional operator leaves GroupId null for a modifier without a product
            // group, and that null is written as JSON null.
            GroupId = modif.ProductGroup?.Id;
        }
        [JsonProperty("id")]
        public System.Guid ItemId { get; set; }

        [JsonIgnore]
        public System.Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

        [JsonProperty("groupId")]
        public System.Guid? GroupId { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
    /// <summary>
    /// There is no constructor, so both lists stay null until they are assigned or filled by
    /// deserialization.
    /// </summary>
    public class OrderDetails
    {
        [JsonProperty("items")]
        public List<Item> Items { get; set; }

        [JsonProperty("tables")]
        public List<Table> Tables { get; set; }
    }

    /// <summary>
    /// Uses the default constructor, so deserialization sets the properties directly. The amounts
    /// are ints, not decimals. A missing TipsTypeId stays null, and a missing amount stays 0.
    /// </summary>
    public class PaymentInfo 
    {
        [JsonProperty("paymentTypeId")]
        public System.Guid PaymentTypeId { get; set; }
        [JsonProperty("paymentAmount")]
        public int PaymentAmount { get; set; }
        [JsonProperty("tipsTypeId")]
        public System.Guid? TipsTypeId { get; set; }
        [JsonProperty("tipsAmount")]
        public int tipsAmount { get; set; }
    }

    /// <summary>
    /// Wraps a single status string, which is serialized under the key "ststus" exactly as the
    /// attribute spells it.
    /// </summary>
    public class Responce
    {
        public Responce(string ststus)
        {
            Ststus = ststus;
        }
        [JsonProperty("ststus")]
        public string Ststus { get; set; }
    }
    /// <summary>
    /// Name holds an int table number, not text, and HallGuid ties the table to its hall.
    /// </summary>
    public class TableInHall
    {
        public TableInHall(System.Guid guid, int name, System.Guid hallGuid)
        {
            Guid = guid;
            Name = name;
            HallGuid = hallGuid;
        }
        [JsonProperty("guid")]
        public System.Guid Guid { get; set; }
        [JsonProperty("name")]
        public int Name { get; set; }
        [JsonProperty("hallGuid")]
        public System.Guid HallGuid { get; set; }
    }
}
