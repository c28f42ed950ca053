using System;
using System.Collections.Generic;
using LormeDor.Front.ChoiceQr.Services.Models;

namespace LormeDor.Front.ChoiceQr.Services.Caches
{
    /// <summary>
    /// Static class to store the discount that needs to be applied to a given order
    /// when it closes. Discount are stored as <c>DiscountData</c> objects.
    /// </summary>
    public static class OrderDiscountCache
    {
        /// <summary>
        /// A plain Dictionary, not synchronized, so concurrent Add calls are not guarded here.
        /// </summary>
        private static readonly Dictionary<Guid, DiscountData> _orderDiscounts = new();

        /// <summary>
        /// Adds the specified discount to the order.
        /// </summary>
        /// <param name="orderId">Order Id.</param>
        /// <param name="discountData">Discount to add.</param>
        public static void Add(Guid orderId, DiscountData discountData)
        {
            // The first discount for an order wins; later ones are ignored instead of throwing on
            // a duplicate key.
            if (_orderDiscounts.ContainsKey(orderId))
            {
                return;
            }

            _orderDiscounts.Add(orderId, discountData);
        }

        /// <summary>
        /// Retrieves the discount of the specified order. 
        /// </summary>
        /// <param name="orderId">Order Id.</param>
        /// <returns>Discount to apply.</returns>
        public static DiscountData Get(Guid orderId)
        {
            // Returns null when no discount is stored for the order.
            return _orderDiscounts.TryGetValue(orderId, out var data) ? data : null;
        }
    }
}
