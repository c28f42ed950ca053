/*
 * Reacts to newly added delivery orders through two independent subscriptions set up once in the
 * static constructor. One applies a flexible sum discount whose amount comes from the order's
 * "discount_sum" external data. The other, for client-delivery orders whose street is the
 * configured placeholder street, derives a real street name from the address additional info,
 * finds or creates that street and rewrites the order's address to use it. Both handlers reload
 * the order before changing it, retry while the order is reported modified or in use, and log and
 * swallow any other exception.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LormeDor.Front.ChoiceQr.Services.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using OrderServiceTypes = Resto.Front.Api.Data.Organization.OrderServiceTypes;

namespace LormeDor.Front.ChoiceQr
{
    public class DeliveryOrderHandler
    {
        private const string EmptyStreet = "Empty Street";
        /// <summary>
        /// Evaluated on every access, so the discount type is looked up again each time it is read,
        /// twice per successful apply.
        /// </summary>
        private static IDiscountType DiscountForExternalDeliveryOrder =>
            PluginContext.Operations.TryGetDiscountTypeById(PluginConfigSettings.Current.DiscountIdForExternalDeliveryOrder);
        private const string DiscountExternalData = "discount_sum";

        /// <summary>
        /// Disposing it stops both handlers at once.
        /// </summary>
        internal static CompositeDisposable Subscription { get; }

        static DeliveryOrderHandler()
        {
            var compositeDisposable = new CompositeDisposable();
            
            // Only added client-delivery orders whose street name equals DefaultIikoStreet pass;
            // the null checks keep the filter from throwing on orders without a type, address or
            // street.
            compositeDisposable.Add
            (
                PluginContext.Notifications.DeliveryOrderChanged
                    .Where
                    (
                        x => 
                          x.Entity.OrderType?.OrderServiceType != null 
                          && x.EventType == Resto.Front.Api.Data.Common.EntityEventType.Added
                          && x.Entity.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient
                          && x.Entity.Address?.Street != null
                          && x.Entity.Address.Street.Name == PluginConfigSettings.Current.DefaultIikoStreet
                    )
                    .Select(x => x.Entity)
                    .Subscribe(CreateStreet)
            );

            // Runs for every added delivery order regardless of type; orders without the discount
            // data are logged and skipped.
            compositeDisposable.Add(
                PluginContext.Notifications.DeliveryOrderChanged
                    .Where(e => e.EventType == Resto.Front.Api.Data.Common.EntityEventType.Added)
                    .Select(e => e.Entity)
                    .Subscribe(DeliveryOrderDiscountHandler));

            Subscription = compositeDisposable;
        }

        private static void DeliveryOrderDiscountHandler(IDeliveryOrder deliveryOrder)
        {
            try
            {
                var discountExternalData = deliveryOrder.TryGetOrderExternalDataByKey(DiscountExternalData);

                if (discountExternalData == null)
                {
                    PluginContext.Log.Warn($"External data with key {nameof(DiscountExternalData)}, for order number : {deliveryOrder.Number}, id {deliveryOrder.Id} is empty!");
                    return;
                }

                // Invariant culture with NumberStyles.Any accepts "150.50" as 150.50, while
                // "150,50" reads the comma as a group separator and gives 15050.
                if (!decimal.TryParse(discountExternalData, NumberStyles.Any, CultureInfo.InvariantCulture, out var discountSum))
                {
                    PluginContext.Log.Error($"Can't parse discount sum, current value is {discountExternalData}");
                    return;
                }

                // Retries with no limit or delay until the apply succeeds without an
                // EntityModifiedException or EntityAlreadyInUseException; any other exception
                // leaves the loop through the outer catch.
                bool shouldRetry;
                do
                {
                    try
                    {
                        shouldRetry = false;

                        // Each attempt works on the latest revision of the order, since the copy
                        // that failed is stale.
                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id); // refresh order

                        PluginContext.Operations.AddFlexibleSumDiscount(
                            discountSum,
                            DiscountForExternalDeliveryOrder,
                            deliveryOrder,
                            IikoHelper.GetCredentials());

                        PluginContext.Log.Info(
                            $"Discount {DiscountForExternalDeliveryOrder.Name} for the amount: " +
                            $"{discountSum} was applied to delivery order #{deliveryOrder.Number}");
                    }
                    catch (Exception e) when (e is EntityModifiedException || e is EntityAlreadyInUseException)
                    {
                        shouldRetry = true;
                    }
                } while (shouldRetry);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in DeliveryOrderDiscountHandler", ex);
            }
        }

        /// <summary>
        /// Returns the text from the first '{' up to the first '}' after it, the whole remainder
        /// when it already ends in '}', or an empty string when either brace is missing. For "pay
        /// {a:1} ok" the substring is "{a:1} ok", which does not end in '}', so it is cut to
        /// "{a:1}".
        /// </summary>
        private static string ParseJsonFromComment(IDeliveryOrder deliveryOrder)
        {
            string paymentsJson = string.Empty;
            if (deliveryOrder.Comment.Contains('{') && deliveryOrder.Comment.Contains('}'))
            {
                int indexStartMarker = deliveryOrder.Comment.IndexOf('{');
                paymentsJson = deliveryOrder.Comment.Substring(indexStartMarker);
                if (!paymentsJson.EndsWith("}"))
                {
                    int indexEndMarker = paymentsJson.IndexOf('}');
                    paymentsJson = paymentsJson.Remove(indexEndMarker + 1);
                }
            }

            return paymentsJson;
        }

        private static void CreateStreet(IDeliveryOrder order)
        {
            var streetName = string.Empty;
            try
            {
                // The notification carries the order as it was when added, so it is reloaded and
                // the street checked again; if it has since changed, nothing is done.
                order = PluginContext.Operations.GetDeliveryOrderById(order.Id);

                if (order.Address.Street.Name != PluginConfigSettings.Current.DefaultIikoStreet)
                {
                    return;
                }

                PluginContext.Log.Info($"Try create street for delivery order #{order.Number}");

                var cities = PluginContext.Operations.GetCities();

                var address = order.Address;

                // With no additional info there is no text to take a street from, so the order is
                // left as it is.
                if (string.IsNullOrWhiteSpace(address.AdditionalInfo.Trim()))
                {
                    PluginContext.Log.Info($"Delivery order #{order.Number} additional info IsNullOrWhiteSpace: {address.AdditionalInfo}");
                    return;
                }

                var deliveryHouse = address.House;
                var deliveryAddress = address.AdditionalInfo;


                if (address.AdditionalInfo.Contains("\n"))
                {
                    // Only the last line is used: "call first\nCity Main St 5" gives "City Main St
                    // 5".
                    deliveryAddress = address.AdditionalInfo.Split('\n').Last();
                }

                PluginContext.Log.Info($"Order #{order.Number} address from additional info: {deliveryAddress}");

                // Keeps the text before the first occurrence of the house number: House "5" and
                // "City Main St 5" give "City Main St ". If the house text does not occur, IndexOf
                // returns -1, Substring throws and the outer catch logs it.
                var substringAddress = deliveryAddress.Substring(0, deliveryAddress.IndexOf(deliveryHouse));

                // Takes the first known city whose name occurs anywhere in that text, compared
                // case-sensitively.
                var city = cities.FirstOrDefault(x => substringAddress.Contains(x.Name));

                // With no city found, the street's current city is kept and the first
                // space-separated word is dropped: "Town Main St " becomes "Main St".
                if (city == null)
                {
                    city = address.Street.City;
                    streetName = substringAddress.Remove(0, substringAddress.Split(' ').First().Length).Trim();
                }
                else
                {
                    // Only the first occurrence, the city in front of the street, is removed.
                    streetName = substringAddress.Remove(substringAddress.IndexOf(city.Name, StringComparison.Ordinal), city.Name.Length).Trim();
                }

                // Each listed character is stripped from the name, so "Main St #2" becomes "Main
                // St 2".
                List<string> charactersForRemove = new List<string>()
                {
                    @"\", "|", "/", "*", "+", "]", "[", "{", "}", "*", "!", "@", "#", "№", "$", ";", "%", "^", ":", "&", "?", "~", "`", "<", ">", "\""
                };

                foreach (var character in charactersForRemove)
                {
                    streetName = streetName.Replace(character, "");
                }

                // A name left empty by the stripping falls back to EmptyStreet, which later also
                // keeps the additional info unchanged.
                if (string.IsNullOrWhiteSpace(streetName))
                {
                    streetName = EmptyStreet;
                }

                var areaStreetList = PluginContext.Operations.GetActiveStreets();

                // Matched by exact name within the chosen city, so the same name in another city
                // leads to a new street; a null list also leaves street null and a new one is
                // created.
                var street = areaStreetList?.FirstOrDefault(x => x.Name == streetName && x.City.Id == city.Id);

                if (street == null)
                {
                    PluginContext.Log.Info("Create street \"" + streetName + "\" for city \"" + city.Name + "\"");
                    street = PluginContext.Operations.CreateStreet(Guid.NewGuid(), streetName, city, IikoHelper.GetCredentials());
                }
                else
                {
                    PluginContext.Log.Info("Using a previously created street \"" + streetName + "\" for city \"" + street.City.Name + "\"");
                }

                // Copies the shown address fields but points to the found street, removing the
                // parsed address text from additional info unless the placeholder street was used.
                var newAddress = new AddressDto()
                {
                    AdditionalInfo = streetName == EmptyStreet ? address.AdditionalInfo : address.AdditionalInfo.Replace(deliveryAddress, ""),
                    Building = address.Building,
                    Doorphone = address.Doorphone,
                    StreetId = street.Id,
                    Entrance = address.Entrance,
                    ExternalCartographyId = address.ExternalCartographyId,
                    Flat = address.Flat,
                    Floor = address.Floor,
                    House = address.House,
                    Index = address.Index
                };

                if (address.Region != null)
                {
                    newAddress.RegionId = address.Region.Id;
                }

                // Same unbounded retry as for the discount, reloading the order before each
                // attempt.
                bool shouldRetry;

                do
                {
                    try
                    {
                        shouldRetry = false;

                        order = PluginContext.Operations.GetDeliveryOrderById(order.Id); // refresh order

                        PluginContext.Operations.ChangeDeliveryAddress(newAddress, order, IikoHelper.GetCredentials());

                        PluginContext.Log.Info($"Delivery address for order #{order.Number} has been successfully changed.");
                    }
                    catch (Exception e) when (e is EntityModifiedException || e is EntityAlreadyInUseException)
                    {
                        shouldRetry = true;
                    }
                } while (shouldRetry);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in CreateStreet", ex);
            }
        }
    }
}
