// Stand-in for the POS program's plugin API: reference data of the in-memory front (assortment,
// users, payment types, halls and tables, order types) as the data file holds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        bool CanSetOpenPrice { get; }
    }

    public interface IProductSize
    {
        string Name { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
    }

    public class Product : Entity, IProduct
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool CanSetOpenPrice { get; set; }
        public Guid CookingPlaceType { get; set; }
    }

    public class ProductSize : Entity, IProductSize
    {
        public string Name { get; set; }
    }

    public class ProductGroup : Entity, IProductGroup
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Key of a stop-list entry.
    /// </summary>
    public sealed class ProductAndSize
    {
        internal ProductAndSize(IProduct product) => Product = product;

        public IProduct Product { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public enum UserType
    {
        Employee,
        System,
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        UserType Type { get; }
        bool IsSessionOpen { get; }
    }

    /// <summary>
    /// Proof that a user of the front entered a valid PIN.
    /// </summary>
    public interface ICredentials
    {
    }

    public class User : Entity, IUser
    {
        public string Name { get; set; }
        public UserType Type { get; set; }
        public string Pin { get; set; }
        public bool IsSessionOpen { get; set; }
    }

    internal sealed class Credentials : ICredentials
    {
        internal Credentials(User user) => User = user;

        internal User User { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        Credit,
        External,
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public class PaymentType : Entity, IPaymentType
    {
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    /// <summary>
    /// A kind of donation (tips) and the payment types it may be paid with.
    /// </summary>
    public class DonationType : Entity
    {
        public string Name { get; set; }
        public List<Guid> PaymentTypeIds { get; set; } = new List<Guid>();

        [JsonIgnore]
        public IReadOnlyList<IPaymentType> PaymentTypes =>
            PaymentTypeIds.Select(id => (IPaymentType)Front.Current.PaymentTypes.ById(id)).ToList();
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public sealed class CardPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CardNumber { get; set; }
    }

    public sealed class CreditPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public Guid CounteragentUserId { get; set; }
    }

    public sealed class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient,
    }

    public class OrderType : Entity
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }

        public override string ToString() => Name;
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public class RestaurantSection : Entity
    {
        public string Name { get; set; }
        public List<RestaurantTable> Tables { get; set; } = new List<RestaurantTable>();
    }

    public class RestaurantTable : Entity
    {
        public string Name { get; set; }
        public int Number { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>
    /// What a plugin adds to a cash cheque being printed.
    /// </summary>
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum OrderProcessingStatus
    {
        New,
        Bill,
        Closed,
    }

    public enum EntityEventType
    {
        Added,
    }

    public sealed class EntityChangedEventArgs<T>
    {
        internal EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// The entity is being edited elsewhere (on a POS screen) and cannot be changed now.
    /// </summary>
    public class EntityAlreadyInUseException : Exception
    {
    }

    /// <summary>
    /// The entity changed since the copy that the edit was based on was read.
    /// </summary>
    public class EntityModifiedException : Exception
    {
    }
}
