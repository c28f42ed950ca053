/*
 * Provides the JSON-RPC methods that RpcService registers as the local target of every connection,
 * answering them from the Resto front API. The read methods build model objects from live
 * restaurant data and turn any exception into an RpcException carrying its message. PAY_ORDER
 * hands its work to a background task and replies at once. That task coordinates through
 * CurrentlyPayingOrderCache and OrderWithPaidErrorCache, and GET_TABLE_ORDERS reads the first
 * cache to narrow its reply. CHECK_STREET reports every outcome, errors included, as a returned
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Front.ChoiceQr.Rpc.Models;
using LormeDor.Front.ChoiceQr.Services;
using LormeDor.Front.ChoiceQr.Services.Caches;
using LormeDor.Front.ChoiceQr.Services.Helpers;
using Resto.Front.Api.Extensions;
using StreamJsonRpc;

namespace LormeDor.Front.ChoiceQr.Rpc
{
    public class RpcMethods
    {	
		
        /// <summary>
        /// Returns one entry for each active table in every restaurant section, tagged with that
        /// section's id and name. A table with an empty name is labelled by its number, so unnamed
        /// table 7 appears as "7".
        /// </summary>
        [JsonRpcMethod("GET_HALLS")]
        public IReadOnlyList<TableInHall> GetHalls(string idempotencyKey)
        {
            try
            {


                var halls = new List<TableInHall>();

                foreach (var section in Resto.Front.Api.PluginContext.Operations.GetRestaurantSections())
                {
                    halls.AddRange(
                        section.Tables
                            .Where(i => i.IsActive)
                            .Select(t => new TableInHall(
                                t.Id,
                                string.IsNullOrEmpty(t.Name) ? t.Number.ToString() : t.Name,
                                section.Id,
                                section.Name
                                ))
                        );
                }

                return halls;
            }
            catch (Exception exception)
            {
                // The error is logged through ExceptionHelper first, then rethrown as
                // RpcException, so the caller gets a JSON-RPC error with the original message.
                ExceptionHelper.Handle(exception);
                throw new RpcException("GET_HALLS error: " + exception.Message);
            }
        }

		[JsonRpcMethod("GET_USERS")]
		public IReadOnlyList<Employees> GetUsers(string idempotencyKey)
		{
            try
            {
			// Keeps only users whose type is Employee and reduces each to its id and name.
			return Resto.Front.Api.PluginContext.Operations.GetUsers(false)
				.Where(u => u.Type == Resto.Front.Api.Data.Security.UserType.Employee)
				.Select(e => new Employees(e.Id, e.Name)).ToList();
            }
            catch (Exception exception)
            {
                ExceptionHelper.Handle(exception);
                throw new RpcException("GET_USERS error: " + exception.Message);
            }
        }

		/// <summary>
		/// Returns the open, unreserved orders on one table. While a payment for that table is
		/// running, it returns only the order being paid.
		/// </summary>
		[JsonRpcMethod("GET_TABLE_ORDERS")]
		public async Task<List<Order>> GetTableOrders(Guid? tableId, string idempotencyKey)
		{
        
            var orderService = new OrderService(new PluginLogger());
            var rpcOrderService = new RpcOrderService(orderService);
            // Assigned inside the Task.Run lambda and returned after it finishes; it stays empty
            // when no order matches.
            var ordersToSend = new List<Order>();

            try
            {
                // The front-API queries run on a thread-pool thread, and exceptions thrown inside
                // surface at this await, where the catch below handles them.
                await Task.Run(() =>
                {
                    // Statuses are compared as integers, so an order counts as open when its
                    // status value is below the value of Closed.
                    const int closedOrderStatus = (int) Resto.Front.Api.Data.Common.OrderProcessingStatus.Closed;
                    // Collects the orders of every reserve whose status is not Free, so that they
                    // can be taken out of the open list.
                    var ordersInReserve = Resto.Front.Api.PluginContext.Operations.GetReserves()
                        .Where(x => x.Status != Resto.Front.Api.Data.Brd.ReserveStatus.Free).Select(x => x.Order);

                    // Except removes the reserve orders and also collapses duplicates. The
                    // filtering is deferred until the orders are enumerated further down.
                    var openedOrdersWithoutInReserve = Resto.Front.Api.PluginContext.Operations
                        .GetOrders(withDeleted: false, withoutConfirmationRequired: false)
                        .Where(order => (int) order.Status < closedOrderStatus).Except(ordersInReserve);

                    if (tableId == null)
                       throw new Exception("Unable to get orders because tableId is null.");

                    

                    // An id that matches no table raises an error instead of returning an empty
                    // list.
                    if (!IikoHelper.CheckTableExists(tableId.Value))
                        throw new Exception($"Unable to get orders with this table id: {tableId} because table doesn't exist.");

                    // An order matches when any of its tables has the id, so an order spanning
                    // several tables shows up for each of them.
                    var rawOrders = openedOrdersWithoutInReserve
                        .Where(order => order.Tables.Any(table => table.Id == tableId));

                    // A non-null id means a PAY_ORDER request for an order on this table is still
                    // registered as running.
                    var payingOrderId = CurrentlyPayingOrderCache.GetOrderIdByTableId(tableId.Value);
                    if (payingOrderId == null)
                    {
                        // With no payment running, every matching order is converted to the RPC
                        // model and sent.
                        ordersToSend = rawOrders.Select(rawOrder => rpcOrderService.GetOrderForRpcResponse(rawOrder)).ToList();
                        return;
                    }

                    // While a payment is running, only the order with the cached id is converted,
                    // so the client sees just that order.
                    var rawOrderWherePayInProgress = rawOrders.FirstOrDefault(x => x.Id == payingOrderId.Value);
                    var orderWherePayInProgress = rpcOrderService.GetOrderForRpcResponse(rawOrderWherePayInProgress);
                    ordersToSend = new List<Order> { orderWherePayInProgress };
                    
                });
            }
            catch (Exception exception)
            {
                ExceptionHelper.Handle(exception);
                throw new RpcException("GET_TABLE_ORDERS error: " + exception.Message);
            }

            return ordersToSend;
        }

		/// <summary>
		/// Starts the payment without awaiting it and returns "success" straight away. The reply
		/// means only that the request was accepted; the outcome is recorded in the caches, not
		/// returned.
		/// </summary>
		[JsonRpcMethod("PAY_ORDER")]
		public async Task<string> PayOrder(Guid orderId, PaymentInfo paymentInfo, PayDetails details, string idempotencyKey)

		{
            _ = ProcessPayRequestInSeparateThread(orderId, paymentInfo, details, idempotencyKey);		
			return "success";
		}

        /// <summary>
        /// Runs one payment request. If the order and idempotency key are already in
        /// CurrentlyPayingOrderCache, the request is logged as a repeat and dropped. Otherwise it
        /// waits for an earlier request on the order, validates the input, registers itself with
        /// the order's table ids, and pays fully or partially. Exceptions are handled here, since
        /// no caller awaits this task.
        /// </summary>
        private async Task ProcessPayRequestInSeparateThread(Guid orderId, PaymentInfo paymentInfo, PayDetails details, string idempotencyKey) 
        {
            try
            {
                var logger = new PluginLogger();
                var orderService = new OrderService(logger);

                var order = Resto.Front.Api.PluginContext.Operations.GetOrderById(orderId);
                if (CurrentlyPayingOrderCache.Exists(orderId, idempotencyKey))
                {
                    var message = $"It is repeated pay order request. Previous pay request for order '{orderId} - {order.Number}' is running.";
                    logger.LogError(message);
                    // This returns before the Remove at the end, so a repeated request never
                    // clears the entry of the request still running.
                    return;
                }

                // A new request starts clear of an earlier request's error; one that waits below
                // still sees the error of the request it waited for.
                OrderWithPaidErrorCache.Remove(orderId);
                // Validation and registration happen only after this wait returns.
                await PayRequestHelper.WaitIfOrderProcessingByPreviousRequest(order, logger);

                // Bad order, payment or detail data throws here, and the catch below then marks
                // the order as failed.
                OrderValidation.ThrowIfNotValidToProcess(order.Id, paymentInfo, details);

                await Task.Run(() => {
                    // These table ids are stored with the order and are what GET_TABLE_ORDERS uses
                    // to find the paying order by table.
                    var orderTablesList = order.Tables.Select(x => x.Id).ToList();
                    CurrentlyPayingOrderCache.Add(orderId, orderTablesList, idempotencyKey);

                    if (PayRequestHelper.IsPartiallyPaidRequest(details))
                    {
                        logger.LogInfo($"Paying order id '{order.Id}' number '{order.Number}' partially...");
                        // Re-reads the order so the subset to pay is built from its state after
                        // the wait above, not from the copy fetched before it.
                        order = Resto.Front.Api.PluginContext.Operations.GetOrderById(orderId);
                        var orderToPay = orderService.GetOrderToPay(order, details);

                        // A partial request is carried out by paying the whole of the derived
                        // order built from the details.
                        orderService.PayWholeOrder(orderToPay, paymentInfo);
                        logger.LogInfo($"Order id '{order.Id}' number '{order.Number}' paid partially.");

                        return;
                    }
                      
                    logger.LogInfo($"Paying order id '{order.Id}' number '{order.Number}' fully...");
                    orderService.PayWholeOrder(order, paymentInfo);
                    logger.LogInfo($"Order id '{order.Id}' number '{order.Number}' paid fully.");


                });
            }
            catch (Exception exception)
            {
                // Marks this order's payment as failed before the exception is logged.
                OrderWithPaidErrorCache.Add(orderId);
                ExceptionHelper.Handle(exception);
            }

            // Reached after both success and failure, so the order leaves the paying state either
            // way; the repeat-request return above is the only path that skips it.
            CurrentlyPayingOrderCache.Remove(orderId, idempotencyKey);
        }


        
        /// <summary>
        /// Creates a street in the given city and points the delivery order's address at it, but
        /// only when the current street name is the dashes placeholder. The outcome is a string
        /// that starts with 200 or 404, and exceptions also come back as text rather than as RPC
        /// errors.
        /// </summary>
        [JsonRpcMethod("CHECK_STREET")]
        public async Task<string> CheckStreetInOrderAsync(Guid deliveryOrderId, Guid cityId, string street)  
        {
            try
            {
                var logger = new PluginLogger();
                var result = "200: Street success created.";
                // A null street returns a message echoing the parameters and leaves the order
                // untouched.
                if (street == null)
                {

                    result = $"Incorrect params. Check your body request. Your params: DeliveryId: {deliveryOrderId}\nCityId: {cityId}\nStreet: {street}";
                    logger.LogError($"Check street in order {deliveryOrderId} not started. Result: {result}",nameof(CheckStreetInOrderAsync));
                    return result;
                }
                logger.LogInfo($"Begin checking street: \"{street}\" by city id: {cityId} in order {deliveryOrderId}...", nameof(CheckStreetInOrderAsync));

                await Task.Run(() =>
                {
                    // This edit session is submitted only on the branch that creates a street.
                    var edit = Resto.Front.Api.PluginContext.Operations.CreateEditSession();
                    var rawDeliveryOrder = Resto.Front.Api.PluginContext.Operations.GetDeliveryOrderById(deliveryOrderId);
                    var rawCity = Resto.Front.Api.PluginContext.Operations.GetCityById(cityId);
                    if (rawCity != null)
                    {
                        // Any street name other than the placeholder leaves the address unchanged
                        // and reports that the street exists.
                        if (rawDeliveryOrder.Address.Street.Name == "----------")
                        {
                            // The freshly generated id is used both to create the street and to
                            // read it back for the address change.
                            var streetGuid = Guid.NewGuid();
                            Resto.Front.Api.PluginContext.Operations.CreateStreet(streetGuid, street, rawCity, IikoHelper.GetCredentials());
                            // Pauses 1.5 seconds between creating the street and looking it up by
                            // its id.
                            System.Threading.Thread.Sleep(1500);
                           edit.ChangeDeliveryAddress(new Resto.Front.Api.Data.Brd.AddressDto(){StreetId = Resto.Front.Api.PluginContext.Operations.GetStreetById(streetGuid).Id}, Resto.Front.Api.PluginContext.Operations.GetDeliveryOrderById(deliveryOrderId));
                           Resto.Front.Api.PluginContext.Operations.SubmitChanges(edit, IikoHelper.GetCredentials());
                          }
                        else
                        {
                            result = "200: The street already exists in iiko.";
                            logger.LogInfo($"Checking street: \"{street}\" by city id: {cityId} in order {deliveryOrderId} success ending.\nResult: {result}", nameof(CheckStreetInOrderAsync));
                        }
                    }
                    else
                    {
                        result = "404: City not found in iiko.";
                        logger.LogInfo($"Checking street: \"{street}\" by city id: {cityId} in order {deliveryOrderId} success ending.\nResult: {result}", nameof(CheckStreetInOrderAsync));
                    }
                });
                // result holds the status set by the branch above; the default 200 "created" text
                // remains when a street was created.
                logger.LogInfo($"Checking street: \"{street}\" by city id:  {cityId}  in order {deliveryOrderId} success ending.\nResult: {result}", nameof(CheckStreetInOrderAsync));
                return result;
            }
            catch (Exception exception)
            {
                ExceptionHelper.Handle(exception);
                // Failures return the full exception text, so callers must inspect the string to
                // tell an error apart from success.
                return $"Error in method {nameof(CheckStreetInOrderAsync)}\n{exception.ToString()}";

            }

        }




    }
}
