// Stand-in for the POS program's plugin API: an edit session queues edits, and
// Operations.SubmitChanges applies them to the in-memory front in the order they were made.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>
    /// An order created in an edit session; it exists once the session is submitted.
    /// </summary>
    public interface INewOrderStub
    {
        Guid Id { get; }
    }

    public interface IOrderGuestItemStub
    {
        Guid Id { get; }
    }

    public interface INewOrderRootItemStub
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        INewOrderStub CreateOrder(IEnumerable<RestaurantTable> tables, OrderType orderType, bool withBill, IUser waiter);
        void SetOrderType(OrderType orderType, INewOrderStub order);
        IOrderGuestItemStub AddOrderGuest(string name, INewOrderStub order);
        INewOrderRootItemStub AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, IOrderGuestItemStub guest, IProductSize size);
        INewOrderRootItemStub AddOrderCompoundItem(IProduct product, INewOrderStub order, IOrderGuestItemStub guest, IProductSize size);
        void AddPrimaryComponent(IProduct product, INewOrderStub order, INewOrderRootItemStub compoundItem);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, INewOrderStub order, INewOrderRootItemStub item);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrder order);
        void ChangeOrderCookingItemAmount(decimal amount, INewOrderRootItemStub item, INewOrderStub order);
        void DeleteOrderItem(IOrder order, IOrderCookingItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order);
        void DeleteDiscount(DiscountItem discount, IOrder order);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentItemAdditionalData secureAdditionalData, IPaymentType paymentType, IOrder order, IUser cashier);
        void ChangeDeliveryAddress(AddressDto address, IDeliveryOrder order);
    }

    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub order);
    }

    internal sealed class EditSession : IEditSession
    {
        internal readonly List<Action<Front>> Edits = new List<Action<Front>>();
        internal readonly List<Order> CreatedOrders = new List<Order>();
        internal bool IsSubmitted;

        public INewOrderStub CreateOrder(IEnumerable<RestaurantTable> tables, OrderType orderType, bool withBill, IUser waiter)
        {
            var order = new Order
            {
                Id = Guid.NewGuid(),
                Status = withBill ? OrderStatus.Bill : OrderStatus.New,
                TableIds = tables.Select(t => t.Id).ToList(),
                OrderTypeId = orderType?.Id,
                WaiterId = waiter?.Id,
            };
            CreatedOrders.Add(order);
            Edits.Add(front =>
            {
                order.Number = front.NextOrderNumber();
                order.OpenTime = DateTime.Now;
                front.Orders.Add(order);
            });
            return order;
        }

        public void SetOrderType(OrderType orderType, INewOrderStub order) =>
            Edits.Add(front => front.Editable(order.Id).OrderTypeId = orderType?.Id);

        public IOrderGuestItemStub AddOrderGuest(string name, INewOrderStub order)
        {
            var guest = new OrderGuest { Id = Guid.NewGuid(), Name = name };
            Edits.Add(front => front.Editable(order.Id).Guests.Add(guest));
            return guest;
        }

        public INewOrderRootItemStub AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, IOrderGuestItemStub guest, IProductSize size)
        {
            // The guest argument is ignored in this stub, so the item is added to the order under
            // no guest; the plugin API puts a new item under the guest it is given.
            var item = new OrderProductItem { Id = Guid.NewGuid(), ProductId = product.Id, Price = ((Product)product).Price, Amount = amount, SizeId = (size as ProductSize)?.Id };
            Edits.Add(front => front.Editable(order.Id).Add(item));
            return item;
        }

        public INewOrderRootItemStub AddOrderCompoundItem(IProduct product, INewOrderStub order, IOrderGuestItemStub guest, IProductSize size)
        {
            // The guest argument is ignored here too, as it is for product items, so the compound
            // item belongs to no guest, unlike in the plugin API.
            var item = new OrderCompoundItem { Id = Guid.NewGuid(), Amount = 1, SizeId = (size as ProductSize)?.Id };
            Edits.Add(front => front.Editable(order.Id).Add(item));
            return item;
        }

        public void AddPrimaryComponent(IProduct product, INewOrderStub order, INewOrderRootItemStub compoundItem) =>
            Edits.Add(front =>
            {
                var item = (OrderCompoundItem)front.Editable(order.Id).Item(compoundItem.Id);
                item.PrimaryProductId = product.Id;
                item.PrimaryPrice = ((Product)product).Price;
            });

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, INewOrderStub order, INewOrderRootItemStub item)
        {
            var modifier = new OrderModifierItem { ProductId = product.Id, GroupId = productGroup?.Id, Price = ((Product)product).Price, Amount = amount };
            Edits.Add(front => front.Editable(order.Id).Item(item.Id).ModifierItems.Add(modifier));
        }

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrder order) => ChangeItemAmount(amount, item.Id, order.Id);

        public void ChangeOrderCookingItemAmount(decimal amount, INewOrderRootItemStub item, INewOrderStub order) => ChangeItemAmount(amount, item.Id, order.Id);

        /// <summary>
        /// The item's modifiers change in proportion, as they go with each unit of the item.
        /// </summary>
        private void ChangeItemAmount(decimal amount, Guid itemId, Guid orderId) =>
            Edits.Add(front =>
            {
                var orderItem = front.Editable(orderId).Item(itemId);
                orderItem.ModifierItems.ForEach(m => m.Amount = m.Amount * amount / orderItem.Amount);
                orderItem.Amount = amount;
            });

        public void DeleteOrderItem(IOrder order, IOrderCookingItem item) =>
            Edits.Add(front =>
            {
                var orderItem = front.Editable(order.Id).Item(item.Id);
                if (orderItem.Status != OrderItemStatus.Open)
                    throw new InvalidOperationException("A printed item is deleted with DeletePrintedOrderItems.");
                front.Editable(order.Id).Remove(orderItem);
            });

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items)
        {
            var ids = items.Select(i => i.Id).ToList();
            Edits.Add(front => ids.ForEach(id => front.Editable(order.Id).Item(id).Deleted = true));
        }

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) =>
            Edits.Add(front =>
            {
                if (!discountType.DiscountByFlexibleSum)
                    throw new InvalidOperationException($"Discount type '{discountType.Name}' has no flexible sum.");
                front.Editable(order.Id).Discounts.Add(new DiscountItem { Id = Guid.NewGuid(), DiscountTypeId = discountType.Id, Sum = sum });
            });

        public void DeleteDiscount(DiscountItem discount, IOrder order) =>
            Edits.Add(front => front.Editable(order.Id).Discounts.Remove(discount));

        public void AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentItemAdditionalData secureAdditionalData, IPaymentType paymentType, IOrder order, IUser cashier) =>
            Edits.Add(front => front.Editable(order.Id).Payments.Add(new PaymentItem { Id = Guid.NewGuid(), PaymentTypeId = paymentType.Id, Sum = sum, IsProcessed = isProcessed }));

        public void ChangeDeliveryAddress(AddressDto address, IDeliveryOrder order)
        {
            var newAddress = JsonConvert.DeserializeObject<DeliveryAddress>(JsonConvert.SerializeObject(address));
            Edits.Add(front => ((DeliveryOrder)front.Editable(order.Id)).Address = newAddress);
        }
    }

    internal sealed class SubmittedEntities : ISubmittedEntities
    {
        private readonly EditSession _session;

        internal SubmittedEntities(EditSession session) => _session = session;

        public IOrder Get(INewOrderStub order) =>
            Front.Clone(_session.CreatedOrders.ById(order.Id) ?? throw new KeyNotFoundException($"Order {order.Id} was not created in this session."));
    }
}
