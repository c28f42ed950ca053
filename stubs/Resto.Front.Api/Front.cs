// Stand-in for the POS program's plugin API: the in-memory front, loaded from a JSON data file whose
// format the README describes. Readers get copies of orders; edits change the front under one lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
    /// <summary>
    /// Two entities are equal when they are of one type and have one Id.
    /// </summary>
    public abstract class Entity
    {
        public Guid Id { get; set; }

        public override bool Equals(object obj) => obj is Entity other && other.GetType() == GetType() && other.Id == Id;

        public override int GetHashCode() => Id.GetHashCode();
    }

    internal sealed class Front
    {
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter() },
            Formatting = Formatting.Indented,
        };

        internal static Front Current { get; private set; }

        [JsonIgnore] internal string ConfigsDirectory { get; private set; }
        [JsonIgnore] internal readonly object Sync = new object();

        public Guid? CurrentUserId { get; set; }
        public List<RestaurantSection> Sections { get; set; } = new List<RestaurantSection>();
        public List<User> Users { get; set; } = new List<User>();
        public List<ProductGroup> ProductGroups { get; set; } = new List<ProductGroup>();
        public List<ProductSize> ProductSizes { get; set; } = new List<ProductSize>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<DonationType> DonationTypes { get; set; } = new List<DonationType>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public List<RemovalType> RemovalTypes { get; set; } = new List<RemovalType>();
        public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
        public List<City> Cities { get; set; } = new List<City>();
        public List<Region> Regions { get; set; } = new List<Region>();
        public List<Street> Streets { get; set; } = new List<Street>();
        public List<Reserve> Reserves { get; set; } = new List<Reserve>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<DeliveryOrder> DeliveryOrders { get; set; } = new List<DeliveryOrder>();
        public Dictionary<Guid, decimal> StopList { get; set; } = new Dictionary<Guid, decimal>();

        internal IEnumerable<Order> AllOrders => Orders.Concat(DeliveryOrders);

        /// <summary>
        /// Loads the front and makes it the one that PluginContext works on. The configs directory
        /// lies two levels below the folder of the data file, where the POS program's config.xml is.
        /// </summary>
        internal static Front Load(string dataFile)
        {
            var front = JsonConvert.DeserializeObject<Front>(File.ReadAllText(dataFile), Json);
            front.ConfigsDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "Plugins", "Configs");
            Directory.CreateDirectory(front.ConfigsDirectory);
            return Current = front;
        }

        internal Order Order(Guid id) => AllOrders.ById(id).Required("Order", id);

        /// <summary>
        /// A closed or deleted order takes no more edits.
        /// </summary>
        internal Order Editable(Guid id)
        {
            var order = Order(id);
            return order.Status is OrderStatus.Closed or OrderStatus.Deleted
                ? throw new InvalidOperationException($"Order {order.Number} is {order.Status}.")
                : order;
        }

        internal int NextOrderNumber() => AllOrders.Select(o => o.Number).DefaultIfEmpty().Max() + 1;

        internal static T Clone<T>(T entity) =>
            entity == null ? entity : (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(entity, Json), entity.GetType(), Json);
    }

    internal static class EntityLookup
    {
        internal static T ById<T>(this IEnumerable<T> entities, Guid? id) where T : Entity =>
            entities.FirstOrDefault(e => e.Id == id);

        internal static T Required<T>(this T entity, string what, Guid id) where T : class =>
            entity ?? throw new KeyNotFoundException($"{what} {id} not found.");
    }
}
