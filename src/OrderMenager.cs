/*
 * Pays orders through the Resto Front API and splits paid items off into a new order that is paid
 * separately. SplitAndPayOrder turns the source order into Item DTOs through OrderHelper.GetItems,
 * keeps those named in the request and scales their amounts and modifiers. It then builds and pays
 * a new order through CreateNewOrderAndPay, AddItemsToOrder and FillOrderItemModifiers, and
 * finally reduces or deletes those items in the source order. Pay optionally adds tips, adds one
 * payment item for the order's full result sum, submits it and then closes the order with
 * PayOrder. Every submit, payment and tips call uses the credentials obtained once in the static
 * constructor.
 */
using LormeDor.Front.ChoiceQR.ProcessingRequests;
using LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Threading;

namespace LormeDor.Front.ChoiceQR
{
    public static class OrderMenager
    {

        /// <summary>
        /// Credentials shared by every SubmitChanges, PayOrder, AddOrderProductItem and AddDonation
        /// call in this class.
        /// </summary>
        static ICredentials _credentials;

        /// <summary>
        /// Runs once, before the class is first used, and authenticates with a fixed PIN; if that
        /// fails, the class cannot be used at all.
        /// </summary>
        static OrderMenager()
        {
            _credentials = PluginContext.Operations.AuthenticateByPin("<PIN>");
        }
        /// <summary>
        /// Adds one payment item for the whole current ResultSum of the order and then pays it. Any
        /// failure is logged and rethrown as a new Exception that keeps the same message and wraps
        /// the original as its inner exception.
        /// </summary>
        public static void Pay(IOrder order, PaymentInfo paymentInfo)
        {
            try
            {
                var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentInfo.PaymentTypeId);

                // Определяем дополнительные данные для платежа
                IPaymentItemAdditionalData additionalPaymentData = null;
                // Card, Credit and External kinds get empty additional data; any other kind passes
                // null to AddExternalPaymentItem.
                switch (paymentType.Kind)
                {
                    case PaymentTypeKind.Card:
                        additionalPaymentData = new CardPaymentItemAdditionalData { CardNumber = "" };
                        break;
                    case PaymentTypeKind.Credit:
                        additionalPaymentData = new CreditPaymentItemAdditionalData { CounteragentUserId = Guid.Empty };
                        break;
                    case PaymentTypeKind.External:
                        additionalPaymentData = new ExternalPaymentItemAdditionalData()
                        { CustomData = "" };
                        break;
                }

                // Tips are added only when TipsTypeId is present and not Guid.Empty. This happens
                // before the order is re-read, so the payment sum is taken after the tips step.
                if (paymentInfo.TipsTypeId.HasValue)
                {
                    if (!paymentInfo.TipsTypeId.Equals(Guid.Empty))
                    {
                        AddTips(order.Id, paymentInfo);
                    }
                }

                var editSession = PluginContext.Operations.CreateEditSession();
                // Re-reads the order so that ResultSum comes from the current state rather than
                // from the snapshot the caller passed in.
                order = PluginContext.Operations.GetOrderById(order.Id);
                editSession.AddExternalPaymentItem(order.ResultSum, false, additionalPaymentData, paymentType, order);

                PluginContext.Log.Info($"Paying order id '{order.Id}'. Payment type '{paymentType.Name}'. Sum '{order.ResultSum}'");
                PluginContext.Operations.SubmitChanges(_credentials, editSession);

                // Waits 750 ms between submitting the payment item and re-reading the order for
                // PayOrder.
                Thread.Sleep(750);

                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Operations.PayOrder(_credentials, order);

                PluginContext.Log.Info($"Order id '{order.Id}' payed ");

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
                throw new Exception(ex.Message,ex);
            }
        }

        /// <summary>
        /// Matching is by order item id. Items in the request that are absent from the order are
        /// ignored, and order items not in the request stay in the source order.
        /// </summary>
        public static void SplitAndPayOrder(IOrder orderToSplit, OrderDetails orderDetails, PaymentInfo paymentInfo)
        {
            PluginContext.Log.Info("Split order");

            // Paid items are matched by order item id; each takes the amount paid from the request,
            // and its modifiers are cut in the same proportion.
            var mappedPaidItems = OrderHelper.GetItems(orderToSplit).Where(itemInOrder => orderDetails.Items.Any(paidItem => paidItem.ItemId == itemInOrder.ItemId)).ToList();
            foreach (var mappedPaidItem in mappedPaidItems)
            {
                var paidAmount = orderDetails.Items.First(paidItem => paidItem.ItemId == mappedPaidItem.ItemId).Amount;
                // Modifiers are scaled by paid/original amount. For example, with an item amount
                // of 3, a modifier amount of 6 and 1 paid, the modifier becomes 6 * 1 / 3 = 2 and
                // the item becomes 1.
                mappedPaidItem.Modifiers.ForEach(modifier => modifier.Amount = modifier.Amount * paidAmount / mappedPaidItem.Amount);
                mappedPaidItem.Amount = paidAmount;
            }

            // Checked after mapping: an empty list means no requested id matched, and nothing is
            // created or changed.
            if (mappedPaidItems.Count == 0)
            {
                PluginContext.Log.Warn("Paid items list is empty. Nothing to do");
                throw new Exception("Paid items list is empty.Nothing to do");
            }
      
            // The new order is created and paid first. If that throws, the exception propagates
            // and the source order is left untouched.
            CreateNewOrderAndPay(orderToSplit, orderDetails, mappedPaidItems, paymentInfo);

            // Runs only after the new order is paid, and removes the paid amounts from the source
            // order.
            DeleteOrChangeItemsInSourceOrder(orderToSplit, mappedPaidItems);
        }

      
        /// <summary>
        /// For each paid item it subtracts the paid amount from the source item. For example,
        /// source 3 minus paid 1 sets the amount to 2, while paid 3 gives 0 and deletes the item.
        /// </summary>
        private static void DeleteOrChangeItemsInSourceOrder(IOrder orderToClean, List<Item> mappedPaidItems)
        {
            PluginContext.Log.Info("Delete paid items from order");
            var needSubmit = false;
            var editSession = PluginContext.Operations.CreateEditSession();
            var order = PluginContext.Operations.GetOrderById(orderToClean.Id);

            foreach (var paidItem in mappedPaidItems)
            {
                // Looks the item up in a freshly read order. An item that is missing is logged and
                // skipped.
                var orderItem = order.Items.FirstOrDefault(i => i.Id == paidItem.ItemId);
                if (orderItem == null)
                {
                    PluginContext.Log.Warn($"Item id: {paidItem.ItemId} name: {paidItem.Name} not found in order {orderToClean.Id}");
                    continue;
                }

                var orderCookingItem = (IOrderCookingItem)orderItem;
                var resultAmount = orderCookingItem.Amount - paidItem.Amount;
                if (resultAmount == 0)
                {
                    editSession.DeleteOrderItem(orderToClean, orderItem);
                    needSubmit = true;
                }
                else
                {
                    editSession.ChangeOrderCookingItemAmount(resultAmount, orderCookingItem, orderToClean);
                    needSubmit = true;
                }
            }

            // No submit happens when none of the paid items were found in the order.
            if (needSubmit)
            {
                PluginContext.Operations.SubmitChanges(_credentials, editSession);
            }
        }

        /// <summary>
        /// Creates a new order on the requested tables with the source order's waiter and one
        /// unnamed guest. It adds the paid items, submits, and then pays the new order through Pay.
        /// Errors are logged and rethrown unchanged.
        /// </summary>
        private static IOrder CreateNewOrderAndPay(IOrder orderToCopy, OrderDetails orderDetails, List<Item> mappedPaidItems, PaymentInfo paymentInfo)
        {
            try
            {
                PluginContext.Log.Info("Creating new order");
                var editSession = PluginContext.Operations.CreateEditSession();

                // Only tables whose ids appear in the request are used; ids that match no known
                // table are dropped.
                var tables = PluginContext.Operations.GetTables().Where(tab => orderDetails.Tables.Any(t => t.Id == tab.Id)).ToList();
                var orderStub = editSession.CreateOrder(tables, orderToCopy.Waiter);
                var orderGuestStub = editSession.AddOrderGuest(null, orderStub);

                AddItemsToOrder(orderToCopy, mappedPaidItems, editSession, orderStub, orderGuestStub);
                // SubmitChanges resolves the order stub into the created order, which Pay needs.
                IOrder newOrder = PluginContext.Operations.SubmitChanges(_credentials, editSession).Get(orderStub);
                
                Pay(newOrder, paymentInfo);
             
                return newOrder;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error creating order", ex);
                throw;
            }
        }


        /// <summary>
        /// Each paid item is recreated according to the type of its source item. Items whose
        /// product is not found, or whose source item is neither a product nor a compound item, are
        /// skipped without error.
        /// </summary>
        private static void AddItemsToOrder(IOrder sourceOrder, List<Item> mappedPaidItems, Resto.Front.Api.Editors.IEditSession session, Resto.Front.Api.Editors.Stubs.INewOrderStub orderStub, Resto.Front.Api.Editors.Stubs.IOrderGuestItemStub guestStub)
        {
            PluginContext.Log.Info("Add items to new order");
            
            foreach (var paidItem in mappedPaidItems)
            {
                var product = PluginContext.Operations.TryGetProductById(paidItem.ProductId);

                if(product== null)
                {
                    PluginContext.Log.Error($"Product with ID {paidItem.ProductId} Name {paidItem.Name} not found.");
                    continue;
                }

                PluginContext.Log.Info($"Adding {paidItem.Name} of amount {paidItem.Amount}");
                var matchingOrderItem = sourceOrder.Items.FirstOrDefault(orderItem => orderItem.Id == paidItem.ItemId);

                // A source item that is missing gives null, which matches neither case and is
                // skipped.
                switch (matchingOrderItem)
                {
                    case IOrderProductItem productItem:
                        // Product items are added with the paid amount; compound items below are
                        // added as one unit and then set to it.
                        var newOrderProductItem = session.AddOrderProductItem(paidItem.Amount, product, orderStub, guestStub, paidItem.Size);
                        FillOrderItemModifiers(paidItem, session, orderStub, newOrderProductItem);
                        break;
                    case IOrderCompoundItem compoundItem:
                        var newOrderCompoundItem = session.AddOrderCompoundItem(product, orderStub, guestStub, paidItem.Size);
                        session.AddPrimaryComponent(product, orderStub, newOrderCompoundItem);
                        session.ChangeOrderCookingItemAmount(paidItem.Amount, newOrderCompoundItem, orderStub);
                        FillOrderItemModifiers(paidItem, session, orderStub, newOrderCompoundItem);
                        break;
                }
            }
        }

        /// <summary>
        /// Adds each modifier of the paid item under the new root item. A modifier whose product is
        /// unknown is logged and skipped.
        /// </summary>
        private static void FillOrderItemModifiers(Item paidItem, Resto.Front.Api.Editors.IEditSession session, Resto.Front.Api.Editors.Stubs.INewOrderStub orderStub, Resto.Front.Api.Editors.Stubs.INewOrderRootItemStub itemStub)
        {
            foreach (var modifier in paidItem.Modifiers)
            {
                var modifierProduct = PluginContext.Operations.TryGetProductById(modifier.ProductId);
                if (modifierProduct == null)
                {
                    PluginContext.Log.Error($"Modifier product with ID {modifier.ProductId} Name {modifier.Name} not found.");
                    continue;
                }
                IProductGroup modifierGroup = null;
                try
                {
                    // The group is looked up only for a non-null, non-empty GroupId. If the lookup
                    // fails, the error is logged and the modifier is added with a null group.
                    if(modifier.GroupId.HasValue)
                    {
                        if (!modifier.GroupId.Equals(Guid.Empty))
                        {
                            modifierGroup = PluginContext.Operations.TryGetProductGroupById(modifier.GroupId.Value);
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                // The dynamic cast lets the runtime pick the AddOrderModifierItem overload that
                // fits the actual stub type.
                // The amount is truncated to an int, so fractional modifier amounts are lost.
                session.AddOrderModifierItem((int)modifier.Amount, modifierProduct, modifierGroup, orderStub, (dynamic)itemStub);
            }
        }

        /// <summary>
        /// Adds tips either as a donation or, when no donation type fits, as a tips product item on
        /// the order.
        /// </summary>
        private static void AddTips(Guid orderId,PaymentInfo paymentInfo)
        {
            var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentInfo.TipsTypeId.Value);

            // Определяем дополнительные данные для платежа
            IPaymentItemAdditionalData additionalPaymentData = null;
            switch (paymentType.Kind)
            {
                case PaymentTypeKind.Card:
                    additionalPaymentData = new CardPaymentItemAdditionalData { CardNumber = "" };
                    break;
                case PaymentTypeKind.Credit:
                    additionalPaymentData = new CreditPaymentItemAdditionalData { CounteragentUserId = Guid.Empty };
                    break;
                case PaymentTypeKind.External:
                    additionalPaymentData = new ExternalPaymentItemAdditionalData()
                    { CustomData = "" };
                    break;
            }

            // tipsAmount is in hundredths; for example, 1500 becomes 15.00.
            decimal amount = paymentInfo.tipsAmount / 100m;

            var order = PluginContext.Operations.GetOrderById(orderId);
            // Picks the first donation type compatible with the order that accepts the tips
            // payment type.
            var donation = PluginContext.Operations.GetDonationTypesCompatibleWith(order).FirstOrDefault(d => d.PaymentTypes.Any(pt => pt.Id == paymentInfo.TipsTypeId));
            
            // With no fitting donation type, one unit of the product set in DishIdForTips is added
            // to the first guest at the tips amount, and the method returns without a donation.
            if(donation == null)
            {
                var dishId = new Guid(Properties.AppSettings.Default.DishIdForTips);
                var tipsProduct = PluginContext.Operations.GetProductById(dishId);
                var guest = order.Guests.First();
                PluginContext.Operations.AddOrderProductItem(1, tipsProduct, order, guest, null, _credentials, OrderItemCourse.Main, amount);
                return;
            }

            // Uses the payment type from the donation whose id equals the tips type, together with
            // the additional data chosen by its kind.
            PluginContext.Operations.AddDonation(_credentials, order, donation, donation.PaymentTypes.First(pt => pt.Id == paymentInfo.TipsTypeId), additionalPaymentData, true, amount);
        }
    }
}
