using System;
using System.Linq;
using LormeDor.Front.ChoiceQr.Rpc.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;

namespace LormeDor.Front.ChoiceQr.Services.Helpers
{
    /// <summary>
    /// Tips arrive as an integer number of cents and are added either as a donation payment or as
    /// an open-price dish.
    /// </summary>
    public static class TipHelper
    {
        /// <summary>
        /// Adds a tips payment to the order as a tip.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <param name="paymentInfo">Order's payment info.</param>
        /// <param name="credentials">Credentials to communicate with PluginContext.</param>
        public static void AddAsPaymentType(IOrder order, PaymentInfo paymentInfo, ICredentials credentials)
        {
            // The order payment type is fetched but not used below.
            var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentInfo.PaymentTypeId);
            
            // The donation type is chosen by which payment types it accepts, matched against the
            // tips payment type, not the order's own payment type.
            var donationType = PluginContext.Operations.GetDonationTypesCompatibleWith(order)
                .FirstOrDefault(d =>
                    d.PaymentTypes.Any(pt => pt.Id == paymentInfo.Tips.PaymentTypeId));

            if (donationType == null)
            {
                throw new Exception("Unable to get tips payment type from IikoWeb");
            }

            var tipsPaymentType = donationType.PaymentTypes.First(pt => pt.Id == paymentInfo.Tips.PaymentTypeId);
            PluginContext.Operations.AddDonation(order, donationType, tipsPaymentType, null, true, GetTipsAmount(paymentInfo), credentials);
        }

        /// <summary>
        /// Adds a tips payment to the order as an order dish.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <param name="paymentInfo">Order's payment info.</param>
        /// <param name="credentials">Credentials to communicate with PluginContext.</param>
        public static void AddTipsAsDish(IOrder order, PaymentInfo paymentInfo, ICredentials credentials)
        {
            // Both ids must be set; the null-forgiving Value throws InvalidOperationException if
            // either is missing.
            var discount = PluginContext.Operations.GetDiscountTypeById(paymentInfo.Tips.SurchargeId!.Value);
            var dish = PluginContext.Operations.GetProductById(paymentInfo.Tips.DishId!.Value);

            // The surcharge is only checked for existence here and is not applied to the order.
            if (discount == null || dish == null)
            {
                throw new Exception("Unable to get dish or surcharge when adding tips. Check id.");
            }

            // The tip is always one unit on the first guest, priced at the tips amount, e.g. 250
            // cents gives 2.50.
            PluginContext.Operations.AddOrderProductItem(1M, dish, order, order.Guests.First(), null, credentials, price: GetTipsAmount(paymentInfo));
        }

        /// <summary>
        /// Converts tips amount from cents.
        /// </summary>
        /// <param name="paymentInfo">Order's payment info.</param>
        /// <returns>Tips amount.</returns>
        public static decimal GetTipsAmount(PaymentInfo paymentInfo) => (decimal)paymentInfo.Tips.Amount / 100;

        /// <summary>
        /// Checks whether the tips payment type is missing or empty.
        /// </summary>
        /// <param name="paymentInfo">Order's payment info.</param>
        /// <returns><c>True</c> if the tips payment type is unknown.</returns>
        public static bool IsTipPaymentTypeUnknown(PaymentInfo paymentInfo)
        {
            // A missing id and Guid.Empty are both treated as unknown.
            if (paymentInfo.Tips.PaymentTypeId.HasValue)
            {
                return paymentInfo.Tips.PaymentTypeId.Equals(Guid.Empty);
            }

            return true;
        }
    }
}
