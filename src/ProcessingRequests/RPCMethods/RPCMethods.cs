/*
 * Serves three named JSON-RPC methods through AustinHarris.JsonRpc: listing tables by hall, paying
 * an order, and listing open orders. Each method reads from PluginContext.Operations and maps
 * front-API objects into DTOs. On any exception, each method logs it and rethrows it as a
 * JsonRpcException with code -32000, which lies in the JSON-RPC 2.0 range for
 * implementation-defined server errors. GetOrder is the shared mapping from IOrder to the Order
 * DTO.
 */
using LormeDor.Front.ChoiceQR;
using LormeDor.Front.ChoiceQR.ProcessingRequests;
using LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs;
using AustinHarris.JsonRpc;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;

namespace LormeDor.Front.ChoiceQr.ProcessingRequests.RPCMethods
{
    internal class RPCMethods : JsonRpcService
    {
        [JsonRpcMethod("GET_HALLS")]
        public IReadOnlyList<TableInHall> GetHalls()
        {
            try
            {
                var result = new List<TableInHall>();
                foreach (var section in PluginContext.Operations.GetRestaurantSections())
                {
                    // Flattens the tables of every section into one list, with each entry tagged
                    // by its section id, so a section with 3 tables adds 3 entries.
                    result.AddRange(section.Tables.Select(t => new TableInHall(t.Id, t.Number, section.Id)));
                }

                return result;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error GetHalls", ex);
                throw new JsonRpcException(-32000, ex.Message, null);
            }
        }

        [JsonRpcMethod("PAY_ORDER")]
        public Responce PayOrder(Guid orderId, PaymentInfo paymentInfo, OrderDetails details)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                // A null details argument means the whole order is paid; otherwise the order,
                // details and payment go to SplitAndPayOrder.
                if (details == null)
                {
                    OrderMenager.Pay(order, paymentInfo);
                }
                else
                {
                    OrderMenager.SplitAndPayOrder(order, details, paymentInfo);
                    PluginContext.Log.Info("Order paid partially");
                }

                return new Responce("success");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error PayOrder", ex);
                // Unlike the other two methods, this one passes the caught exception as the error
                // data.
                throw new JsonRpcException(-32000, ex.Message, ex);
            }
        }

        [JsonRpcMethod("GET_TABLE_ORDERS")]
        public List<Order> GetTableOrders(Guid? tableId)
        {
            try
            {
                // Keeps only orders whose OrderStatus value sorts before Closed.
                var result = PluginContext.Operations.GetOrders()
                    .Where(order => order.Status < OrderStatus.Closed);
                // A null tableId returns the matching orders of all tables; otherwise an order is
                // kept if any of its tables has that id.
                if (tableId != null)
                {
                    result = result.Where(order => order.Tables.Any(table => table.Id == tableId.Value));
                }

                // The Where filters run lazily, so ToList makes them and the mapping run inside
                // the try, where their exceptions are caught and logged.
                return result.Select(rawOrder => GetOrder(rawOrder)).ToList();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error GetTableOrders", ex);
                throw new JsonRpcException(-32000, ex.Message, null);
            }
        }

        /// <summary>
        /// Copies each order collection into a list of DTOs; discounts keep only their type's id
        /// and DiscountByFlexibleSum flag.
        /// </summary>
        private Order GetOrder(IOrder rawOrder)
        {
            return new Order(
                rawOrder.Id,
                rawOrder.FullSum,
                rawOrder.Number,
                rawOrder.OpenTime,
                rawOrder.BillTime,
                OrderHelper.GetItems(rawOrder),
                rawOrder.Discounts.Select(
                    discount => new LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs.Discount(discount.DiscountType.Id, discount.DiscountType.DiscountByFlexibleSum))
                    .ToList(),
                new Waiter(rawOrder.Waiter.Id, rawOrder.Waiter.Name),
                rawOrder.Tables.Select(t => new Table(t.Id, t.Number)).ToList(),
                rawOrder.Payments.Select(payment => new Payment(payment.Id, payment.Sum)).ToList(),
                rawOrder.Combos.Select(combo => new Combo(combo.Id, combo.SourceActionId, combo.ProgramId, combo.Amount, combo.Price,
                    combo.OrderRootItemsByGroups))
                .ToList(),
                rawOrder.ResultSum);
        }
    }
}
