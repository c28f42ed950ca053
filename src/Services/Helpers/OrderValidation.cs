/*
 * Checks that a payment request can be applied to an order and throws a user-visible exception
 * when it cannot. The checks run in order and the first failure stops processing: a closed or
 * deleted status, then missing items for a partial payment, then a payment above the order total.
 */
using System;
using LormeDor.Front.ChoiceQr.Rpc.Models;
using Resto.Front.Api;

namespace LormeDor.Front.ChoiceQr.Services.Helpers;

public static class OrderValidation
{
    /// <summary>
    ///     Checks if we are able to process order.
    ///     Throws exception if order is not valid to process
    /// </summary>
    public static void ThrowIfNotValidToProcess(Guid orderId, PaymentInfo paymentInfo, PayDetails payDetails)
    {
        var order = PluginContext.Operations.GetOrderById(orderId);
        // The status is read from a second lookup of the order by the same id.
        var status = PluginContext.Operations.GetOrderById(order.Id).Status;
        if (status is Resto.Front.Api.Data.Orders.OrderStatus.Closed or Resto.Front.Api.Data.Orders.OrderStatus.Deleted)
            throw new UserDefinedException(
                $"It will not be executed because current order '{order.Id} - {order.Number}' status is '{status}'.");

        // A request counts as partial when it carries pay details; only then are the order's items
        // checked against them.
        if (PayRequestHelper.IsPartiallyPaidRequest(payDetails) &&
            !ItemsHelper.IsOrderContainRequiredPartiallyPaidItems(order, payDetails))
            throw new UserDefinedException($"Order '{order.Number}' doesn't contain required partially paid items or amount. " +
                                           "Please check order and close manually.");

        // The amount arrives in hundredths, for example 530 becomes 5.30.
        var paymentAmount = MathHelper.ConvertToDecimal(paymentInfo.PaymentAmount);
        // A payment equal to or below the order's result sum passes; only an overpayment is
        // rejected.
        if (paymentAmount > order.ResultSum)
            throw new UserDefinedException(
                $"It will not be executed because order '{order.Id} - '{order.Number}' has " +
                $"'{order.ResultSum}' total less than received payment '{paymentAmount}'. Please check order and close manually.");
    }
}
