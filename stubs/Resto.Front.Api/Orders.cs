// Stand-in for the POS program's plugin API: orders, their items, discounts and payments, and
// delivery orders. FullSum, ResultSum and AppliedDiscounts follow from the items and discounts.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// Models orders as stored entities whose totals are worked out on each read. FullSum adds, for
    /// each undeleted cooking item, its price times amount and its undeleted modifiers. ResultSum
    /// subtracts from FullSum what each discount item gives through its type: either the stored
    /// flexible sum, or the type's percent of FullSum rounded to two places, negated for a
    /// surcharge. For example, a FullSum of 200 with a 10 percent discount and a flexible surcharge
    /// of 5 gives 200 − 20 + 5 = 185. Product, user, table and type links are stored as ids and
    /// looked up in Front.Current each time they are read.
    /// </summary>
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
    }

    public enum OrderItemStatus
    {
        Open,
        Printed,
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? BillTime { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<OrderGuest> Guests { get; }
        IReadOnlyList<RestaurantTable> Tables { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        OrderType OrderType { get; }
        IReadOnlyList<DiscountItem> Discounts { get; }
        IReadOnlyList<(IDiscountType DiscountType, decimal DiscountSum)> AppliedDiscounts { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
        IReadOnlyList<OrderCombo> Combos { get; }
        string TryGetOrderExternalDataByKey(string key);
    }

    public class Order : Entity, IOrder, INewOrderStub
    {
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? BillTime { get; set; }
        public List<Guid> TableIds { get; set; } = new List<Guid>();
        public Guid? WaiterId { get; set; }
        public Guid? CashierId { get; set; }
        public Guid? OrderTypeId { get; set; }
        public List<OrderGuest> Guests { get; set; } = new List<OrderGuest>();
        [JsonProperty("items")] public List<OrderProductItem> ProductItems { get; set; } = new List<OrderProductItem>();
        public List<OrderCompoundItem> CompoundItems { get; set; } = new List<OrderCompoundItem>();
        public List<DiscountItem> Discounts { get; set; } = new List<DiscountItem>();
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        public List<OrderCombo> Combos { get; set; } = new List<OrderCombo>();
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();

        public decimal FullSum => CookingItems.Where(i => !i.Deleted).Sum(i => i.Sum);
        public decimal ResultSum => FullSum - AppliedDiscounts.Sum(d => d.DiscountSum);

        [JsonIgnore]
        public IReadOnlyList<(IDiscountType DiscountType, decimal DiscountSum)> AppliedDiscounts =>
            Discounts.Select(d => (d.DiscountType, d.SumFor(FullSum))).ToList();

        internal IEnumerable<OrderCookingItem> CookingItems => ProductItems.Concat<OrderCookingItem>(CompoundItems);

        IReadOnlyList<IOrderRootItem> IOrder.Items => CookingItems.ToList();
        IReadOnlyList<OrderGuest> IOrder.Guests => Guests;
        IReadOnlyList<RestaurantTable> IOrder.Tables => TableIds.Select(id => PluginContext.Operations.GetTables().ById(id)).ToList();
        IUser IOrder.Waiter => Front.Current.Users.ById(WaiterId);
        IUser IOrder.Cashier => Front.Current.Users.ById(CashierId);
        OrderType IOrder.OrderType => Front.Current.OrderTypes.ById(OrderTypeId);
        IReadOnlyList<DiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<PaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<OrderCombo> IOrder.Combos => Combos;

        public string TryGetOrderExternalDataByKey(string key) => ExternalData.TryGetValue(key, out var value) ? value : null;

        internal void Add(OrderCookingItem item)
        {
            if (item is OrderProductItem productItem) ProductItems.Add(productItem);
            else CompoundItems.Add((OrderCompoundItem)item);
        }

        internal void Remove(OrderCookingItem item)
        {
            if (item is OrderProductItem productItem) ProductItems.Remove(productItem);
            else CompoundItems.Remove((OrderCompoundItem)item);
        }

        internal OrderCookingItem Item(Guid id) =>
            CookingItems.ToList().ById(id) ?? throw new KeyNotFoundException($"Item {id} not found in order {Number}.");
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        decimal Amount { get; }
        OrderItemStatus Status { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        OrderCompoundItemComponent PrimaryComponent { get; }
        IProductSize Size { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public abstract class OrderCookingItem : Entity, IOrderCookingItem, INewOrderRootItemStub
    {
        public decimal Amount { get; set; }
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
        public Guid? SizeId { get; set; }

        [JsonIgnore] public IProductSize Size => Front.Current.ProductSizes.ById(SizeId);

        internal abstract Guid MainProductId { get; }
        internal abstract List<OrderModifierItem> ModifierItems { get; }
        internal abstract decimal OwnSum { get; }
        internal decimal Sum => OwnSum + ModifierItems.Where(m => !m.Deleted).Sum(m => m.ResultSum);
    }

    public class OrderProductItem : OrderCookingItem, IOrderProductItem
    {
        public Guid ProductId { get; set; }
        public decimal Price { get; set; }
        public List<OrderModifierItem> Modifiers { get; set; } = new List<OrderModifierItem>();
        public decimal ResultSum => Price * Amount;

        IProduct IOrderProductItem.Product => Front.Current.Products.ById(ProductId);
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
        internal override Guid MainProductId => ProductId;
        internal override List<OrderModifierItem> ModifierItems => Modifiers;
        internal override decimal OwnSum => ResultSum;
    }

    /// <summary>
    /// An item built of components (such as pizza halves); this front knows its primary component only.
    /// </summary>
    public class OrderCompoundItem : OrderCookingItem, IOrderCompoundItem
    {
        public Guid PrimaryProductId { get; set; }
        public decimal PrimaryPrice { get; set; }
        public List<OrderModifierItem> CommonModifiers { get; set; } = new List<OrderModifierItem>();

        [JsonIgnore]
        public OrderCompoundItemComponent PrimaryComponent =>
            new OrderCompoundItemComponent(Front.Current.Products.ById(PrimaryProductId), PrimaryPrice, PrimaryPrice * Amount);

        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
        internal override Guid MainProductId => PrimaryProductId;
        internal override List<OrderModifierItem> ModifierItems => CommonModifiers;
        internal override decimal OwnSum => PrimaryPrice * Amount;
    }

    public sealed class OrderCompoundItemComponent
    {
        internal OrderCompoundItemComponent(IProduct product, decimal price, decimal resultSum)
        {
            Product = product;
            Price = price;
            ResultSum = resultSum;
        }

        public IProduct Product { get; }
        public decimal Price { get; }
        public decimal ResultSum { get; }
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid ProductId { get; set; }
        public Guid? GroupId { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
        public decimal ResultSum => Price * Amount;

        IProduct IOrderModifierItem.Product => Front.Current.Products.ById(ProductId);
        IProductGroup IOrderModifierItem.ProductGroup => Front.Current.ProductGroups.ById(GroupId);
    }

    public class OrderGuest : Entity, IOrderGuestItemStub
    {
        public string Name { get; set; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        bool DiscountByFlexibleSum { get; }
    }

    /// <summary>
    /// A discount type gives either a flexible sum set when it is added, or a percent of FullSum; a
    /// surcharge type raises the sum instead of lowering it.
    /// </summary>
    public class DiscountType : Entity, IDiscountType
    {
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public bool DiscountByFlexibleSum { get; set; }
        public bool IsSurcharge { get; set; }
        public decimal Percent { get; set; }
    }

    public class DiscountItem : Entity
    {
        public Guid DiscountTypeId { get; set; }
        public decimal Sum { get; set; }

        [JsonIgnore] public IDiscountType DiscountType => Front.Current.DiscountTypes.ById(DiscountTypeId);

        /// <summary>
        /// Positive for a discount, negative for a surcharge.
        /// </summary>
        internal decimal SumFor(decimal fullSum)
        {
            var type = Front.Current.DiscountTypes.ById(DiscountTypeId);
            var sum = type.DiscountByFlexibleSum ? Sum : Math.Round(fullSum * type.Percent / 100, 2);
            return type.IsSurcharge ? -sum : sum;
        }
    }

    public class PaymentItem : Entity
    {
        public Guid PaymentTypeId { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public Guid? DonationTypeId { get; set; }
    }

    public class OrderCombo : Entity
    {
        public Guid SourceActionId { get; set; }
        public Guid ProgramId { get; set; }
        public int Amount { get; set; }
        public decimal Price { get; set; }
        public Dictionary<Guid, Guid> OrderRootItemsByGroups { get; set; } = new Dictionary<Guid, Guid>();
    }

    public enum WriteoffType
    {
        None,
        WriteOff,
    }

    public class RemovalType : Entity
    {
        public string Name { get; set; }
        public WriteoffType WriteoffType { get; set; }
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(RemovalType removalType) => RemovalType = removalType;

        internal RemovalType RemovalType { get; }

        public static WriteoffOptions WithoutWriteoff(RemovalType removalType) =>
            removalType.WriteoffType == WriteoffType.None
                ? new WriteoffOptions(removalType)
                : throw new ArgumentException($"Removal type '{removalType.Name}' writes off.");
    }
}

namespace Resto.Front.Api.Data.Brd
{
    using Resto.Front.Api.Data.Orders;

    public enum ReserveStatus
    {
        New,
        Started,
        Free,
    }

    public class Reserve : Entity
    {
        public ReserveStatus Status { get; set; }
        public Guid? OrderId { get; set; }

        [JsonIgnore] public IOrder Order => Front.Clone(Front.Current.AllOrders.ById(OrderId));
    }

    public class City : Entity
    {
        public string Name { get; set; }
    }

    public class Region : Entity
    {
        public string Name { get; set; }
    }

    public class Street : Entity
    {
        public string Name { get; set; }
        public Guid CityId { get; set; }

        [JsonIgnore] public City City => Front.Current.Cities.ById(CityId);
    }

    /// <summary>
    /// A delivery address as it is given to ChangeDeliveryAddress: it replaces the whole address.
    /// </summary>
    public class AddressDto
    {
        public Guid StreetId { get; set; }
        public Guid? RegionId { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public string Index { get; set; }
        public string AdditionalInfo { get; set; }
        public string ExternalCartographyId { get; set; }
    }

    public class DeliveryAddress : AddressDto
    {
        [JsonIgnore] public Street Street => Front.Current.Streets.ById(StreetId);
        [JsonIgnore] public Region Region => Front.Current.Regions.ById(RegionId);
    }

    public interface IDeliveryOrder : IOrder
    {
        string Comment { get; }
        DeliveryAddress Address { get; }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Comment { get; set; }
        public DeliveryAddress Address { get; set; }
    }
}
