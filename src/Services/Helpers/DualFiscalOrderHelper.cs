/*
 * Tells whether an order's non-deleted products fall under more than one cooking place type. It
 * does this by grouping the cooking places that the API client returns for the distinct product
 * IDs. It also reads the dual fiscal switch from plugin settings.
 */
namespace LormeDor.Front.ChoiceQr.Services.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using LormeDor.Front.ChoiceQr.IikoApi;

    using Resto.Front.Api.Data.Orders;

    public static class DualFiscalOrderHelper
    {
        public static bool IsOrderContainDistinctCookingPlaceItems(IOrder order)
        {
            var itemsGroupedByCookingPlace = GetProductsGroupedByCookingPlace(order);
            // An order with no lines gives no groups, so the result is false.
            return itemsGroupedByCookingPlace.Count() > 1;
        }

        public static bool IsPluginHasDualFiscalSupport()
        {
            return PluginConfigSettings.Current.IsDualFiscalSupport;
        }

        public static IEnumerable<IGrouping<Guid, ProductCookingPlace>> GetProductsGroupedByCookingPlace(IOrder order)
        {
            var productIds = ItemsHelper.GetItems(order).Select(x => x.ProductId).Distinct().ToList();
            return IikoApiClient.Instance.GetProductCookingPlaces(productIds).GroupBy(x => x.CookingPlaceTypeId);
        }
    }
}
