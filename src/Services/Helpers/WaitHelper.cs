using System;
using System.Threading.Tasks;
using LormeDor.Front.ChoiceQr.Services.Caches;

namespace LormeDor.Front.ChoiceQr.Services.Helpers
{
    /// <summary>
    /// Helper to temporarily pause code execution in some of the methods.
    /// </summary>
    public static class WaitHelper
    {
        /// <summary>
        /// Waits until the specified order wil be removed from CurrentlyPayingOrders cache.
        /// </summary>
        /// <param name="orderId">Order Id to wait for.</param>
        public static async Task WaitUntilOrderPaid(Guid orderId)
        {
            // Always waits at least one delay, even if the order is not in the cache, then polls
            // every 2 seconds with no time limit.
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
            } while (CurrentlyPayingOrderCache.Exists(orderId));
        }
    }
}
