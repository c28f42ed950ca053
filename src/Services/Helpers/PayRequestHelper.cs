using System.Threading.Tasks;
using LormeDor.Front.ChoiceQr.Rpc.Models;
using LormeDor.Front.ChoiceQr.Services.Caches;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.ChoiceQr.Services.Helpers;

public static class PayRequestHelper
{
    /// <summary>
    ///     Checks if request contains data for partially paid order
    /// </summary>
    public static bool IsPartiallyPaidRequest(PayDetails details) => details != null;

    /// <summary>
    ///     Use it to dynamically waiting until current processing request finished
    ///     Should be used for pay request with full sum when received another one.
    /// </summary>
    /// <param name="order">Target order</param>
    /// <param name="logger">Write to logger</param>
    public static async Task WaitIfOrderProcessingByPreviousRequest(IOrder order, PluginLogger logger)
    {
        // A second request for an order already being paid waits for the first to finish instead
        // of paying twice.
        if (CurrentlyPayingOrderCache.Exists(order.Id))
        {
            // Rarely received multiple pay request for same order at the same moment
            var message = $"Another pay request for order '{order.Id} - {order.Number}' received. " +
                          "Waiting until previous request been executed...";
            logger.LogInfo(message, "", true);

            await WaitHelper.WaitUntilOrderPaid(order.Id);
        }

        // Checked after waiting, so a failure in the earlier request also stops this one.
        if (OrderWithPaidErrorCache.Exists(order.Id))
            throw new UserDefinedException($"Error raised in previous pay request for order '{order.Number}'. " +
                                                   "Please check order and close manually.");
    }
}
