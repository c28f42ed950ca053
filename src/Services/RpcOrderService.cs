/*
 * Converts a Resto Front order into the RPC Order model sent back to the caller. Items are grouped
 * by product id through ItemsHelper, while discounts, tables, payments and combos are mapped one
 * to one. The waiter comes from OrderService.GetUserUsedAsWaiter, so it may be the cashier, the
 * current user or a user with an open session, and the call throws when none of them exists.
 */
namespace LormeDor.Front.ChoiceQr.Services
{
    using System.Linq;
    using LormeDor.Front.ChoiceQr.Rpc.Models;
    using LormeDor.Front.ChoiceQr.Services.Helpers;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Security;
    using Order = LormeDor.Front.ChoiceQr.Rpc.Models.Order;

    public class RpcOrderService
    {
        private readonly OrderService _orderService;
        /// <summary>
        /// Used as the prefix of the log line written for each conversion.
        /// </summary>
        private readonly string _source = "RpcOrderService";

        public RpcOrderService(OrderService orderService)
        {
            _orderService = orderService;
        }
        
        public Order GetOrderForRpcResponse(IOrder rawOrder)
        {
            PluginContext.Log.Info($"[{_source}] Try get order: {rawOrder.Number} ({rawOrder.Id}) Status: {rawOrder.Status} Type of order {rawOrder.OrderType} with resultum : {rawOrder.ResultSum}");
            var items = ItemsHelper.GetItemsGroupedByProductId(rawOrder);
            // Each discount is reduced to its discount type's id and that type's
            // DiscountByFlexibleSum flag.
            var discounts = rawOrder.Discounts.Select(discount => new Discount(discount.DiscountType.Id, discount.DiscountType.DiscountByFlexibleSum)).ToList();
            var waiterUser = _orderService.GetUserUsedAsWaiter(rawOrder);
            var waiter = new Waiter(waiterUser.Id, waiterUser.Name);
            var tables = rawOrder.Tables.Select(t => new Table(t.Id, t.Number)).ToList();
            var payments = rawOrder.Payments.Select(payment => new Payment(payment.Id, payment.Sum)).ToList();
            var combos = rawOrder.Combos.Select(combo => new Combo(combo.Id, combo.SourceActionId, combo.ProgramId, combo.Amount, combo.Price, combo.OrderRootItemsByGroups)).ToList();
            return new Order(rawOrder.Id, rawOrder.FullSum, rawOrder.Number, rawOrder.OpenTime, rawOrder.BillTime, items, discounts, waiter, tables, payments, combos, rawOrder.ResultSum);
        }
    }
}
