/*
 * Pays orders through the Resto Front API. It cancels bills, moves paid items of a partially paid
 * order into a new order, splits orders between cash registers, adds tips and closes orders with
 * an external payment item. Almost every step that changes an order runs in a loop with no attempt
 * limit: it builds a fresh edit session, reads the order again by id, submits, and on failure
 * calls WaitAndLog before trying again. Order matters: a bill is cancelled before any split, and
 * for a partial payment the new order is created and given the flexible discount before the paid
 * items leave the source order. Apart from the logger and the three wait messages, the methods
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LormeDor.Front.ChoiceQr.Rpc.Models;
using LormeDor.Front.ChoiceQr.Services.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Front.ChoiceQr.Services
{
    public class OrderService
    {
        private readonly PluginLogger _logger;
        /// <summary>
        /// Each of these three messages is passed to WaitAndLog when its operation fails, together
        /// with a flag held per loop and passed by ref.
        /// </summary>
        private readonly string _submitChangesFailedMessage = "Unable to submit changes because order is active on screen. Start try change it, until it will be released.";
        private readonly string _cancelBillFailedMessage = "Unable to cancel bill in order because it is active on screen. Start try cancel it, until it will be released.";
        private readonly string _payOrderFailedMessage = "Unable to pay order because it is active on screen. Start try pay it, until it will be released.";

        public OrderService(PluginLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Если заказ в статусе счета, то счет будет отменен
        /// </summary>
        /// <param name="order">Заказ</param>
        public void CancelIfBillStatus(IOrder order, ICredentials credentials)
        {
            // Orders in any status other than Bill are left untouched and nothing is logged.
            if (order.Status != OrderStatus.Bill)
            {
                return;
            }
            _logger.LogInfo($"Cancelling bill for order id '{order.Id}' number '{order.Number}'...");
            var isBillCancelled = false;
            var isWaitMessageLogged = false;
            // TryCancelBill returns false only when the order is in use elsewhere, and any other
            // exception ends this loop by propagating. The loop therefore repeats until the order
            // is released.
            do
            {
                isBillCancelled = TryCancelBill(order, credentials);
                if(!isBillCancelled) _logger.WaitAndLog(_cancelBillFailedMessage, ref isWaitMessageLogged);
            }
            while (!isBillCancelled);
            _logger.LogInfo($"Bill cancelled in order id '{order.Id}' number '{order.Number}'.");
        }

        /// <summary>
        /// Удаляет, или изменяет количество элементов в заказе.
        /// </summary>
        /// <param name="orderToChange">Заказ</param>
        /// <param name="itemsToChangeOrDeleteInOrder">Элементы</param>
        public void DeleteOrChangeItemsInOrder(IOrder orderToChange, List<Item> itemsToChangeOrDeleteInOrder, ICredentials credentials)
        {
            _logger.LogInfo($"Deleting or changing quantity of items in source order id '{orderToChange.Id}' number '{orderToChange.Number}'...");
            bool isSubmitted = false;
            var isWaitMessageLogged = false;
            do
            {
                // Reset on each attempt. It becomes true once at least one delete or amount change
                // is queued in this session.
                var isEditSessionCorrect = false;
                // A new session and a fresh read of the order on each attempt mean the edits
                // target the order's current state, not the snapshot passed in.
                var editSession = PluginContext.Operations.CreateEditSession();
                var order = PluginContext.Operations.GetOrderById(orderToChange.Id);

                // Items missing from the order are logged and skipped; if every item is missing,
                // there is nothing to submit and the loop ends.
                foreach (var itemToChangeOrDelete in itemsToChangeOrDeleteInOrder)
                {
                    var orderItemToChangeOrDelete = order.Items.FirstOrDefault(i => i.Id == itemToChangeOrDelete.ItemId);
                    if (orderItemToChangeOrDelete == null)
                    {
                        _logger.LogError($"Item id: {itemToChangeOrDelete.ItemId} name: {itemToChangeOrDelete.Name} not found in order {order.Id}");
                        continue;
                    }

                    var orderItem = (IOrderCookingItem)orderItemToChangeOrDelete;
                    // The paid amount is taken off the current amount. For example, 3 in the order
                    // with 1 paid gives 2, and the amount is changed; 2 paid of 2 gives 0, and the
                    // item is deleted.
                    var newAmount = orderItem.Amount - itemToChangeOrDelete.Amount;
                    if (newAmount == decimal.Zero)
                    {
                        // Open items are deleted directly. Items in any other status go through
                        // DeletePrintedOrderItems, using the first active removal type whose
                        // write-off type is None, and the method throws if no such type exists.
                        if (orderItem.Status == OrderItemStatus.Open)
                        {
                            editSession.DeleteOrderItem(order, orderItem);
                        }
                        else
                        {
                            var printedOrderItems = new List<IOrderRootItem>{orderItemToChangeOrDelete};
                            var writeOffOptions = WriteoffOptions.WithoutWriteoff(PluginContext.Operations.GetActiveRemovalTypes()
                                                     .FirstOrDefault(x => x.WriteoffType == WriteoffType.None) 
                                                 ?? throw new Exception("Unable to get write-off type which corresponds to 'without write-off'."));
                            editSession.DeletePrintedOrderItems("Item removal without write-off by plugin because splitting order.", writeOffOptions, order, printedOrderItems);
                        }
                        isEditSessionCorrect = true;
                    }
                    else
                    {
                        editSession.ChangeOrderCookingItemAmount(newAmount, orderItem, order);
                        isEditSessionCorrect = true;
                    }
                }

                if (isEditSessionCorrect)
                {
                    // When submission fails, the next attempt rebuilds every edit from a new
                    // session and a re-read order. The failed session is not reused.
                    isSubmitted = IikoHelper.TrySubmitOrderChanges(credentials, editSession, out _);
                    if (!isSubmitted)
                    {
                        _logger.WaitAndLog(_submitChangesFailedMessage, ref isWaitMessageLogged);
                    }
                }
                else
                {
                    break;
                }
            } while (!isSubmitted);
        }

        /// <summary>
        /// Возвращает пользователя-официанта в заказе. Если такового нет, то кассира. Если и кассира нет, то текущего пользователя, например кассира. Но бывает и текущего пользователя нет, тогда в рандомного юзера, который открыл свою смену.
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Пользователь-официант</returns>
        public IUser GetUserUsedAsWaiter(IOrder order)
        {
            if (order.Waiter != null) return order.Waiter;
            
            _logger.LogInfo("There is no waiter in order.");
            if (order.Cashier != null)
            {
                _logger.LogInfo("Cashier will be used.");
                return order.Cashier;
            }

            if (PluginContext.Operations.GetCurrentUser() != null)
            {
                _logger.LogInfo("Current user will be used.");
                return PluginContext.Operations.GetCurrentUser();
            }

            _logger.LogInfo("Cannot get current user, then will be used random user.");
            // This is the last fallback: the first user in GetUsers(false) with an open session.
            // If there is none, the method throws, which stops callers such as CreateOrderToPay
            // and GetOrderForRpcResponse.
            return PluginContext.Operations.GetUsers(false).FirstOrDefault(x => x.IsSessionOpen) ?? throw new Exception("None of the users have an open personal shift");
        }

        public IOrder GetOrderToPay(IOrder order, PayDetails payDetails)
        {
            IOrder orderToPay;
            // When ItemsHelper finds that the pay details cover every item, the request is treated
            // as a full payment of the same order. Otherwise a new order holding only the paid
            // items is split off and returned.
            if (ItemsHelper.IsOrderContainOnlyPartiallyPaidItems(order, payDetails))
            {
                _logger.LogInfo("Plugin received partial payment request. Which is actually not partial payment. Order will be paid fully.");
                orderToPay = order;
            }
            else
            {
                orderToPay = SplitPartiallyPaidOrder(order, payDetails);
            }
            return orderToPay;
        }

        public void PayWholeOrder(IOrder order, PaymentInfo paymentInfo)
        {
            // Both conditions must hold for a split: dual fiscal support in the plugin and items
            // from distinct cooking places. The bill is cancelled first, and credentials are
            // fetched again for each call.
            if (DualFiscalOrderHelper.IsPluginHasDualFiscalSupport() && DualFiscalOrderHelper.IsOrderContainDistinctCookingPlaceItems(order))
            {
                _logger.LogInfo("Splitting order as plugin with dual fiscal support and order contains distinct kitchen items...");
                CancelIfBillStatus(order, IikoHelper.GetCredentials());
                SplitOrderByCookingPlaceAndPay(order, paymentInfo, IikoHelper.GetCredentials());
            }
            else
            {
                _logger.LogInfo("Paying whole order as plugin without dual fiscal support or order contains single kitchen items...");
                // Tips go on the order before payment, so a tip payment type is added to the same
                // order that PayOrder then closes.
                PayOrderWithoutSplitting(order, paymentInfo, IikoHelper.GetCredentials());
            }
        }

        /// <summary>
        /// Разделяет заказ на несколько: Перенося часть оплаченных блюд в новый (добавленный) заказ и удаляя эти блюда из оригинального заказа.
        /// </summary>
        /// <param name="orderToSplit">Заказ, из которого будут получены платежи для создания нового заказа.</param>
        /// <param name="payDetails">Детали платежей, согласно которым определяется, какие блюда уже были оплачены.</param>
        /// <returns>Новый заказ, для которого предстоит вызвать метод PayOrder для того, чтобы полностью закрыть</returns>
        public IOrder SplitPartiallyPaidOrder(IOrder orderToSplit, PayDetails payDetails)
        {
            _logger.LogInfo("Splitting order as it partially paid...");
            CancelIfBillStatus(orderToSplit, IikoHelper.GetCredentials());
            var paidItems = ItemsHelper.GetPaidItemsMappedWithOrderItems(orderToSplit, payDetails);
            // An empty list means the paid items were already moved out. Throwing here ends a
            // repeated pay request before an empty order is created.
            if (paidItems.Count == 0)
            {
                _logger.LogError("Paid items list is empty. Nothing to do. It occurs when plugin is paying order and get in the same time multiple same pay requests from site.");
                throw new Exception("Just breaking execution of repeated partial pay request.");
            }
            // Sequence: the new order is created from the paid items; the flexible discount is
            // added while the source order still holds all its items; the items are removed from
            // the source; then the source's discounts are replaced.
            var orderToPay = CreateOrderToPay(orderToSplit, paidItems, IikoHelper.GetCredentials());
            DiscountHelper.AddFlexibleDiscountToOrder(orderToSplit.Id, orderToPay.Id);
            DeleteOrChangeItemsInOrder(orderToSplit, paidItems, IikoHelper.GetCredentials());
            DiscountHelper.ReplaceSourceDiscountsByFlexibleDiscount(orderToSplit.Id);
            return orderToPay;
        }

        /// <summary>
        /// Разделяет заказ согласно цехам, которые обслуживают заказ.
        /// </summary>
        /// <param name="sourceOrder">Заказ, полученный с сайта.</param>
        /// <param name="paymentInfo">Параметры чаевых, и которые цеха обслуживают</param>
        public void SplitOrderByCookingPlaceAndPay(IOrder sourceOrder, PaymentInfo paymentInfo, ICredentials credentials)
        {
            PluginContext.Log.Info($"Method SplitOrderByCookingPlaceAndPay");
            PluginContext.Log.Info($"Order source {sourceOrder.Number}[{sourceOrder.Id}]:");
            // Each order returned by the split is paid separately with the same payment info. Tips
            // are handled once afterwards, against the source order.
            var orders = PluginContext.Operations.SplitOrderBetweenCashRegisters(sourceOrder, credentials);
            foreach (var order in orders)
            {
                // PayOrder resolves the payment type from paymentInfo.PaymentTypeId and pays each
                // order's ResultSum in full.
                PayOrder(order, paymentInfo, credentials);
            }
            AddTips(sourceOrder, paymentInfo, credentials);
        }

        private void AddItemsToOrder(IOrder sourceOrder, List<Item> itemsToAdd, IEditSession session, INewOrderStub newOrderStub, IOrderGuestItemStub guestStub)
        {
            // A null or empty list adds nothing. AddTips relies on this when it passes null to
            // create an empty order on the source's tables.
            if(itemsToAdd == null || itemsToAdd.Count == 0) return;
            _logger.LogInfo("Adding paid items to new order...");
            foreach (var item in itemsToAdd)
            {
                // The product is looked up only to check that it exists. A missing product is
                // logged and skipped, and the remaining items are still added.
                var product = PluginContext.Operations.TryGetProductById(item.ProductId);
                if (product == null)
                {
                    _logger.LogError($"Product with ID {item.ProductId} Name {item.Name} not found.");
                    continue;
                }

                _logger.LogInfo($"Adding '{item.Name}' of amount '{item.Amount}'.");
                ItemsHelper.AddItemToOrder(sourceOrder, newOrderStub, item, session, guestStub);
            }
        }

        private IOrder CreateOrderToPay(IOrder orderToCopy, List<Item> paidItemsToAddToNewOrder, ICredentials credentials)
        {
            // Table ids are captured once. Each attempt looks the tables up again in GetTables by
            // id, so ids that no longer match a table are dropped.
            var tableIds = orderToCopy.Tables.Select(x => x.Id).ToList();
            _logger.LogInfo($"Creating new order from order Id '{orderToCopy.Id}' Number '{orderToCopy.Number}'...");
            IOrder order = null;
            var isWaitMessageLogged = false;
            bool isSubmitted;
            do
            {
                var editSession = PluginContext.Operations.CreateEditSession();
                var tablesToCopy = PluginContext.Operations.GetTables().Where(iikoTable => tableIds.Any(id => id == iikoTable.Id)).ToList();
                // The new order copies the source's tables, its order type and its waiter as
                // resolved by GetUserUsedAsWaiter. All items go to the single guest added next.
                var orderStub = editSession.CreateOrder(tablesToCopy, null, false, GetUserUsedAsWaiter(orderToCopy));
                editSession.SetOrderType(orderToCopy.OrderType, orderStub);
                var guestStub = editSession.AddOrderGuest(null, orderStub);
                AddItemsToOrder(orderToCopy, paidItemsToAddToNewOrder, editSession, orderStub, guestStub);
                isSubmitted = IikoHelper.TrySubmitOrderChanges(credentials, editSession, out var submittedEntities);
                if (!isSubmitted)
                {
                    _logger.WaitAndLog(_submitChangesFailedMessage, ref isWaitMessageLogged);
                    // The continue jumps to the loop condition, and isSubmitted is still false, so
                    // a new session is built.
                    continue;
                }
                // submittedEntities maps the stub to the order created by the submit.
                order = submittedEntities.Get(orderStub);
            }
            while (!isSubmitted);
            _logger.LogInfo($"Order created. Id '{order.Id}' Number '{order.Number}'.");
            // The order is re-read by id so the caller gets its current state rather than the
            // submitted entity.
            return PluginContext.Operations.GetOrderById(order.Id);
        }

        private void AddTips(IOrder sourceOrder, PaymentInfo paymentInfo, ICredentials credentials)
        {
            _logger.LogInfo($"Adding tips '{TipHelper.GetTipsAmount(paymentInfo)}' to order with Id '{sourceOrder.Id}' Number '{sourceOrder.Number}'...");
            var isWaitMessageLogged = false;
            // There are three cases. Tips as a dish need both SurchargeId and DishId; they go into
            // a separate empty order, which is then paid on its own. Otherwise a known tip payment
            // type is added to the source order. Otherwise nothing is added.
            if (paymentInfo.Tips.TipsIsDish)
            {
                if(paymentInfo.Tips.SurchargeId == null || paymentInfo.Tips.DishId == null) throw new Exception("SurchargeId or DishId is null when adding tips.");
                var tipOrder = CreateOrderToPay(sourceOrder, null, credentials);
                TipHelper.AddTipsAsDish(tipOrder, paymentInfo, credentials);
                _logger.LogInfo($"Tips as dish and surcharge added to new order and paid.");
                PayOrder(tipOrder, paymentInfo, credentials);
                _logger.LogInfo($"Order with added tips as dish and surcharge paid.");
            }
            else if (!TipHelper.IsTipPaymentTypeUnknown(paymentInfo))
            {
                var isSuccess = false;
                do
                {
                    // The order is read again on every attempt, so each retry works on its current
                    // state.
                    var order = PluginContext.Operations.GetOrderById(sourceOrder.Id);
                    try
                    {
                        TipHelper.AddAsPaymentType(order, paymentInfo, credentials);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        _logger.WaitAndLog(_submitChangesFailedMessage, ref isWaitMessageLogged);
                        continue;
                    }
                    isSuccess = true;
                } while (!isSuccess);
                _logger.LogInfo($"Tips as payment type added to order.");
            }
            else _logger.LogInfo($"There is no tip payment type to add.");
        }

        private void PayOrderWithoutSplitting(IOrder order, PaymentInfo paymentInfo, ICredentials credentials)
        {
            AddTips(order, paymentInfo, credentials);
            PayOrder(order, paymentInfo, credentials);
        }

        private void PayOrder(IOrder order, PaymentInfo paymentInfo, ICredentials credentials)
        {
            _logger.LogInfo($"Paying order id '{order.Id}' number '{order.Number}'...");
            // The payment type and its additional data are resolved once and reused on every
            // attempt.
            var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentInfo.PaymentTypeId);
            var paymentData = IikoHelper.GetPaymentAdditionalData(paymentType);
            var isOrderPaid = false;
            var isPayWaitMessageLogged = false;
            var isSubmitWaitMessageLogged = false;
            bool isSubmitted;
            do
            {
                var editSession = PluginContext.Operations.CreateEditSession();
                order = PluginContext.Operations.GetOrderById(order.Id);
                // The external payment item covers the ResultSum read just above, so changes made
                // earlier, such as a tip payment type, are part of what is paid.
                editSession.AddExternalPaymentItem(order.ResultSum, false, paymentData, null, paymentType, order, null);
                isSubmitted = IikoHelper.TrySubmitOrderChanges(credentials, editSession, out _);
                if (!isSubmitted)
                {
                    _logger.WaitAndLog(_submitChangesFailedMessage, ref isSubmitWaitMessageLogged);
                    // The continue jumps to the outer loop condition, which restarts with a new
                    // session and a new payment item.
                    continue;
                }
                // Short pause after submitting, before the order is read again and closed; closing
                // is then retried until it succeeds, without adding the payment item again.
                Thread.Sleep(750);
                
                // This inner loop exits only once TryPayOrder succeeds. Each pass first reads the
                // order again.
                do
                {
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    isOrderPaid = TryPayOrder(credentials, order);

                    if (!isOrderPaid)
                    {
                        _logger.WaitAndLog(_payOrderFailedMessage, ref isPayWaitMessageLogged);
                    }
                }
                while (!isOrderPaid);
            }
            while (!isSubmitted);
            if (!isOrderPaid)
            {
                _logger.LogInfo($"Order NOT payed. Id '{order.Id}' number '{order.Number}'. Payment type '{paymentType.Name}'. Sum '{order.ResultSum}'.");
            }
            else
            {
                _logger.LogInfo($"Order payed. Id '{order.Id}' number '{order.Number}'. Payment type '{paymentType.Name}'. Sum '{order.ResultSum}'.");
            }
        }

        private bool TryPayOrder(ICredentials credentials, IOrder order)
        {
            // Up to 10 immediate PayOrder attempts are made with no pause between them, and each
            // exception is logged. After 10 failures the method returns false, and the caller
            // waits and calls it again.
            var times = 10;
            for (var i = 0; i < times; i++)
            {
                try
                {
                    PluginContext.Operations.PayOrder(order, true, credentials, null);
                    return true;
                }
                catch (Exception exc)
                {
                    _logger.LogError($"[OrderService] {exc.Message}", "");
                }
            }
            return false;
        }

        private bool TryCancelBill(IOrder order, ICredentials credentials)
        {
            try
            {
                // The bill is cancelled on a fresh read of the order. Only
                // EntityAlreadyInUseException is turned into false; any other exception
                // propagates.
                var orderForCancel = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Operations.CancelBill(orderForCancel, credentials);
                return true;
            }
            catch (EntityAlreadyInUseException)
            {
                return false;
            }
        }
    }
}
