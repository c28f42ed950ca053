/*
 * Copies the discounts and surcharges of a source order onto an order as flexible sum discounts,
 * either onto a new order or back onto the source order itself. The source order's applied
 * discounts are split by sign into a discount sum and a surcharge sum. Each sum becomes a
 * percentage of the source order's full sum, and the result is cached per order id. Those
 * percentages are then applied to the target's full sum. Each public method queues its edits in
 * one edit session and submits them once with the plugin credentials.
 */
using System;
using System.Linq;
using LormeDor.Front.ChoiceQr.Services.Caches;
using LormeDor.Front.ChoiceQr.Services.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;

namespace LormeDor.Front.ChoiceQr.Services.Helpers;

public static class DiscountHelper
{
    /// <summary>
    /// Adds flexible discount to order depending on source order discounts applied
    /// </summary>
    /// <param name="sourceOrderId">Source order</param>
    /// <param name="newOrderId">Target order. Discounts will be added there.</param>
    public static void AddFlexibleDiscountToOrder(Guid sourceOrderId, Guid newOrderId)
    {
        // Only the Discounts list is checked here: without entries nothing is computed, cached or
        // submitted.
        if (!IsSourceOrderContainDiscounts(sourceOrderId))
            return;

        var session = PluginContext.Operations.CreateEditSession();
        var sourceDiscountData = GetSourceDiscounts(sourceOrderId);
        AddDiscountsToOrder(PluginContext.Operations.GetOrderById(newOrderId), sourceDiscountData, session);

        // All queued edits are committed together here, so nothing reaches the order until this
        // call.
        var credentials = IikoHelper.GetCredentials();
        PluginContext.Operations.SubmitChanges(session, credentials);
    }

    /// <summary>
    /// Replace source order discounts by flexible discount and surcharge depending on discounts and surcharges applied
    /// </summary>
    /// <param name="orderId">Order to replace discount</param>
    public static void ReplaceSourceDiscountsByFlexibleDiscount(Guid orderId)
    {
        // Without discounts there is nothing to replace, so the order and the cache stay
        // untouched.
        if (!IsSourceOrderContainDiscounts(orderId))
            return;

        var session = PluginContext.Operations.CreateEditSession();
        var order = PluginContext.Operations.GetOrderById(orderId);
        foreach (var discount in order.Discounts)
        {
            // Every existing discount is queued for deletion, so after the submit only the
            // flexible discount and surcharge remain.
            session.DeleteDiscount(discount, order);
        }

        // The percentages come from the cache when present, so a repeated replace on the same
        // order reuses the first computed values.
        var sourceDiscountData = GetSourceDiscounts(orderId);
        AddDiscountsToOrder(order, sourceDiscountData, session);

        var credentials = IikoHelper.GetCredentials();
        PluginContext.Operations.SubmitChanges(session, credentials);
    }

    private static void AddDiscountsToOrder(IOrder targetOrder, DiscountData sourceDiscountData, IEditSession session)
    {
        // For example, a 10% discount on a full sum of 400 gives 40.00, rounded to two places.
        var discountSum = MathHelper.ApplyPercent(targetOrder.FullSum, sourceDiscountData.DiscountPercent);
        // A zero percent rounds to 0 and adds nothing.
        if (discountSum > 0)
            session.AddFlexibleSumDiscount(discountSum, GetFlexibleDiscount(), targetOrder);

        var surchargeSum = MathHelper.ApplyPercent(targetOrder.FullSum, sourceDiscountData.SurchargePercent);
        // The surcharge is also added as a positive sum, but with the surcharge discount type.
        if (surchargeSum > 0)
            session.AddFlexibleSumDiscount(surchargeSum, GetFlexibleSurcharge(), targetOrder);
    }

    private static DiscountData GetSourceDiscounts(Guid orderId)
    {
        // A cached entry is returned as is and is never recomputed from the order.
        var discountDataFromCache = OrderDiscountCache.Get(orderId);
        if (discountDataFromCache != null)
            return discountDataFromCache;

        var sourceOrder = PluginContext.Operations.GetOrderById(orderId);
        var (discountsSum, surchargesSum) = GetAppliedDiscountsSum(sourceOrder);

        // Example: full sum 1000 with discount sums 100 and -50 gives 10% discount and 5%
        // surcharge; a zero full sum makes the decimal division throw.
        var discountPercent = MathHelper.GetPercent(discountsSum, sourceOrder.FullSum);
        var surchargePercent = MathHelper.GetPercent(surchargesSum, sourceOrder.FullSum);
        
        var discountData = new DiscountData
        {
            DiscountPercent = discountPercent,
            SurchargePercent = surchargePercent
        };
        
        OrderDiscountCache.Add(orderId, discountData);

        return discountData;
    }

    private static (decimal discountsSum, decimal surchargesSum) GetAppliedDiscountsSum(IOrder order)
    {
        var discountsSum = 0m;
        var surchargesSum = 0m;

        foreach (var discount in order.AppliedDiscounts)
        {
            if (discount.DiscountSum > 0)
                discountsSum += discount.DiscountSum;

            // A negative DiscountSum is a surcharge; subtracting it keeps the surcharge sum
            // positive, and zero entries are ignored.
            if (discount.DiscountSum < 0)
                surchargesSum -= discount.DiscountSum;
        }

        return (discountsSum, surchargesSum);
    }

    /// <summary>
    /// Both types are looked up by ids from the current plugin settings on every call.
    /// </summary>
    private static IDiscountType GetFlexibleDiscount() => 
        PluginContext.Operations.GetDiscountTypeById(PluginConfigSettings.Current.FlexibleDiscountId);

    private static IDiscountType GetFlexibleSurcharge() => 
        PluginContext.Operations.GetDiscountTypeById(PluginConfigSettings.Current.FlexibleSurchargeId);

    private static bool IsSourceOrderContainDiscounts(Guid orderId) => 
        PluginContext.Operations.GetOrderById(orderId).Discounts.Any();
}
