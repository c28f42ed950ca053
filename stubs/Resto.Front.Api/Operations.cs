// Stand-in for the POS program's plugin API: the operations a plugin calls. Reads return copies of
// orders; every change needs the credentials of a user of the front and is made under the front's lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    /// <summary>
    /// Runs each read as a delegate under Front.Current.Sync, passing orders through Front.Clone.
    /// Runs each change through Apply, which refuses credentials that are not a Credentials holding
    /// a user of the front and otherwise runs the edit under the same lock. An edit session queues
    /// edits that SubmitChanges replays once under Apply. The extension methods either fill and
    /// submit a session of one edit or call Apply directly.
    /// </summary>
    public sealed class Operations
    {
        internal readonly List<(string Caption, Action<string> OnClick)> MenuButtons = new List<(string, Action<string>)>();

        public IEnumerable<RestaurantSection> GetRestaurantSections() => Read(f => f.Sections.ToList());
        public IEnumerable<RestaurantTable> GetTables() => Read(f => f.Sections.SelectMany(s => s.Tables).ToList());
        /// <summary>
        /// includeDeleted is ignored in this stub, so every stored user comes back, unlike the real
        /// API, which leaves deleted users out when it is false.
        /// </summary>
        public IEnumerable<IUser> GetUsers(bool includeDeleted) => Read(f => f.Users.ToList<IUser>());
        public IUser GetCurrentUser() => Read(f => f.Users.ById(f.CurrentUserId));
        public IEnumerable<Reserve> GetReserves() => Read(f => f.Reserves.ToList());
        public IEnumerable<IOrder> GetOrders(bool withDeleted, bool withoutConfirmationRequired) =>
            Read(f => f.AllOrders.Where(o => withDeleted || o.Status != OrderStatus.Deleted).Select(Front.Clone).ToList<IOrder>());
        public IOrder GetOrderById(Guid id) => Read(f => Front.Clone(f.Order(id)));
        public IDeliveryOrder GetDeliveryOrderById(Guid id) => Read(f => Front.Clone(f.DeliveryOrders.ById(id).Required("Delivery order", id)));
        public IEnumerable<City> GetCities() => Read(f => f.Cities.ToList());
        public City GetCityById(Guid id) => Read(f => f.Cities.ById(id));
        public IEnumerable<Street> GetActiveStreets() => Read(f => f.Streets.ToList());
        public Street GetStreetById(Guid id) => Read(f => f.Streets.ById(id).Required("Street", id));
        public IEnumerable<IProduct> GetActiveProducts() => Read(f => f.Products.ToList<IProduct>());
        public IProduct TryGetProductById(Guid id) => Read(f => f.Products.ById(id));
        public IProduct GetProductById(Guid id) => TryGetProductById(id).Required("Product", id);
        public IProductGroup TryGetProductGroupById(Guid id) => Read(f => f.ProductGroups.ById(id));
        public IPaymentType GetPaymentTypeById(Guid id) => Read(f => f.PaymentTypes.ById(id).Required("Payment type", id));
        /// <summary>
        /// The order is ignored here and every donation type is returned, while the real API
        /// returns only the types compatible with that order.
        /// </summary>
        public IEnumerable<DonationType> GetDonationTypesCompatibleWith(IOrder order) => Read(f => f.DonationTypes.ToList());
        public IEnumerable<IDiscountType> GetDiscountTypes() => Read(f => f.DiscountTypes.ToList<IDiscountType>());
        public IDiscountType TryGetDiscountTypeById(Guid id) => Read(f => f.DiscountTypes.ById(id));
        public IDiscountType GetDiscountTypeById(Guid id) => TryGetDiscountTypeById(id).Required("Discount type", id);
        public IEnumerable<RemovalType> GetActiveRemovalTypes() => Read(f => f.RemovalTypes.ToList());

        public IReadOnlyDictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts() =>
            Read(f => f.StopList.ToDictionary(e => new ProductAndSize(f.Products.ById(e.Key)), e => e.Value));

        public ICredentials AuthenticateByPin(string pin) =>
            Read(f => new Credentials(f.Users.FirstOrDefault(u => !string.IsNullOrEmpty(pin) && u.Pin == pin)
                                      ?? throw new UnauthorizedAccessException("Wrong PIN.")));

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var editSession = (EditSession)session;
            Apply(credentials, front =>
            {
                if (editSession.IsSubmitted)
                    throw new InvalidOperationException("The edit session is already submitted.");
                editSession.IsSubmitted = true;
                editSession.Edits.ForEach(edit => edit(front));
            });
            return new SubmittedEntities(editSession);
        }

        /// <summary>
        /// Leaves the items of the first cooking place type in the order and moves those of each
        /// other type to a new order on the same tables; returns all the parts.
        /// </summary>
        public IEnumerable<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            List<IOrder> parts = null;
            Apply(credentials, front =>
            {
                var source = front.Editable(order.Id);
                var newParts = source.CookingItems.Where(i => !i.Deleted)
                    .GroupBy(i => front.Products.ById(i.MainProductId).CookingPlaceType).Skip(1).ToList()
                    .Select(group =>
                    {
                        var part = new Order
                        {
                            Id = Guid.NewGuid(), Number = front.NextOrderNumber(), Status = source.Status, OpenTime = DateTime.Now,
                            TableIds = source.TableIds.ToList(), WaiterId = source.WaiterId, OrderTypeId = source.OrderTypeId, Guests = source.Guests.ToList(),
                        };
                        foreach (var item in group)
                        {
                            source.Remove(item);
                            part.Add(item);
                        }
                        front.Orders.Add(part);
                        return part;
                    }).ToList();
                parts = new[] { source }.Concat(newParts).Select(Front.Clone).ToList<IOrder>();
            });
            return parts;
        }

        /// <summary>
        /// Closes the order once its payments, donations aside, cover its ResultSum.
        /// </summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IUser cashier) =>
            Apply(credentials, front =>
            {
                var paidOrder = front.Editable(order.Id);
                var paid = paidOrder.Payments.Where(p => p.DonationTypeId == null).Sum(p => p.Sum);
                if (paid < paidOrder.ResultSum)
                    throw new InvalidOperationException($"Payments {paid} of order {paidOrder.Number} do not cover its sum {paidOrder.ResultSum}.");
                paidOrder.Status = OrderStatus.Closed;
                paidOrder.CashierId = cashier?.Id ?? ((Credentials)credentials).User.Id;
            });

        public void CancelBill(IOrder order, ICredentials credentials) =>
            Apply(credentials, front =>
            {
                var billedOrder = front.Order(order.Id);
                if (billedOrder.Status != OrderStatus.Bill)
                    throw new InvalidOperationException($"Order {billedOrder.Number} is {billedOrder.Status}, not Bill.");
                billedOrder.Status = OrderStatus.New;
                billedOrder.BillTime = null;
            });

        public void AddNotificationMessage(string message, string source) => PluginLog.Write("NOTIFICATION", $"{source}: {message}");

        public void AddErrorMessage(string message, string source) => PluginLog.Write("ERROR MESSAGE", $"{source}: {message}");

        /// <summary>
        /// The host passes the caption of the pressed button to its handler.
        /// </summary>
        public IDisposable AddButtonToPluginsMenu(string caption, Action<string> onClick)
        {
            var button = (caption, onClick);
            lock (MenuButtons) MenuButtons.Add(button);
            return Disposable.Create(() => { lock (MenuButtons) MenuButtons.Remove(button); });
        }

        private static T Read<T>(Func<Front, T> read)
        {
            lock (Front.Current.Sync) return read(Front.Current);
        }

        internal static void Apply(ICredentials credentials, Action<Front> edit)
        {
            var front = Front.Current;
            lock (front.Sync)
            {
                if (!(credentials is Credentials given) || !front.Users.Contains(given.User))
                    throw new UnauthorizedAccessException("The change needs the credentials of a user of this front.");
                edit(front);
            }
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>
    /// Changes that take credentials directly and apply at once.
    /// </summary>
    public static class OperationsExtensions
    {
        public static void AddFlexibleSumDiscount(this Operations operations, decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) =>
            Submit(operations, credentials, session => session.AddFlexibleSumDiscount(sum, discountType, order));

        public static void ChangeDeliveryAddress(this Operations operations, AddressDto address, IDeliveryOrder order, ICredentials credentials) =>
            Submit(operations, credentials, session => session.ChangeDeliveryAddress(address, order));

        public static Street CreateStreet(this Operations operations, Guid id, string name, City city, ICredentials credentials)
        {
            var street = new Street { Id = id, Name = name, CityId = city.Id };
            Operations.Apply(credentials, front =>
            {
                if (front.Streets.Contains(street))
                    throw new InvalidOperationException($"Street {id} already exists.");
                front.Streets.Add(street);
            });
            return street;
        }

        /// <summary>
        /// A donation goes beside the order's sum, so a closed order takes one too.
        /// </summary>
        public static void AddDonation(this Operations operations, IOrder order, DonationType donationType, IPaymentType paymentType,
            IPaymentItemAdditionalData additionalData, bool isProcessed, decimal sum, ICredentials credentials) =>
            Operations.Apply(credentials, front =>
            {
                if (!donationType.PaymentTypeIds.Contains(paymentType.Id))
                    throw new InvalidOperationException($"Donation type '{donationType.Name}' is not paid with '{paymentType.Name}'.");
                front.Order(order.Id).Payments.Add(new PaymentItem
                {
                    Id = Guid.NewGuid(), PaymentTypeId = paymentType.Id, Sum = sum, IsProcessed = isProcessed, DonationTypeId = donationType.Id,
                });
            });

        /// <summary>
        /// A price may be given only for a product with an open price.
        /// </summary>
        public static void AddOrderProductItem(this Operations operations, decimal amount, IProduct product, IOrder order, OrderGuest guest,
            IProductSize size, ICredentials credentials, decimal? price = null) =>
            Operations.Apply(credentials, front =>
            {
                if (price != null && !product.CanSetOpenPrice)
                    throw new InvalidOperationException($"Product '{product.Name}' has no open price.");
                front.Editable(order.Id).Add(new OrderProductItem
                {
                    Id = Guid.NewGuid(), ProductId = product.Id, Price = price ?? ((Product)product).Price, Amount = amount, SizeId = (size as ProductSize)?.Id,
                });
            });

        private static void Submit(Operations operations, ICredentials credentials, Action<IEditSession> edit)
        {
            var session = operations.CreateEditSession();
            edit(session);
            operations.SubmitChanges(session, credentials);
        }
    }
}
