using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.ChoiceQr.Services.Models;

namespace LormeDor.Front.ChoiceQr.Services.Caches
{
	/// <summary>
	/// Static class to temporarily store the order Id and all table guests
	/// while passing the order closing.
	/// </summary>
	public static class CurrentlyPayingOrderCache
	{
		/// <summary>
		/// Entries are keyed by order id plus idempotency key, so one order can be present under
		/// several keys.
		/// </summary>
		private static readonly SynchronizedCollection<CurrentlyPayingOrder> _orders = new();

		/// <summary>
		/// Adds the order Id and table Id to the cache with the specified idempotency key.
		/// </summary>
		public static void Add(Guid orderId, List<Guid> tablesIds, string idempotencyKey)
		{
			// Duplicate detection uses both the order id and the key; the same order with a new
			// key is added again.
			if (Exists(orderId, idempotencyKey))
			{
				return;
			}

			_orders.Add(new CurrentlyPayingOrder(orderId, tablesIds, idempotencyKey));
		}

		/// <summary>
		/// Checks if the order exists in the cache.
		/// </summary>
		public static bool Exists(Guid orderId)
		{
			// Matches any key, so WaitUntilOrderPaid keeps waiting while any entry for the order
			// remains. Searches hold the collection's lock, as other threads add and remove.
			lock (_orders.SyncRoot) return _orders.FirstOrDefault(x => x.OrderId == orderId) != null;
		}

		public static bool Exists(Guid orderId, string idempotencyKey)
        {
			lock (_orders.SyncRoot) return _orders.FirstOrDefault(x => x.OrderId == orderId && x.IdempotencyKey == idempotencyKey) != null;
        }

		/// <summary>
		/// Retrieves the order Id by the specified table Id.
		/// </summary>
		public static Guid? GetOrderIdByTableId(Guid tableId)
		{
			// Returns the first order covering the table, or null when none does.
			lock (_orders.SyncRoot) return _orders.FirstOrDefault(o => o.TableIds.Any(t => t == tableId))?.OrderId;
		}

		/// <summary>
		/// Removes the order Id and corresponding tables Ids from the cache.
		/// </summary>
		public static void Remove(Guid orderId, string idempotencyKey)
		{
			// Only the entry with the same key is removed; entries for that order under other keys
			// stay.
			CurrentlyPayingOrder item;
			lock (_orders.SyncRoot) item = _orders.FirstOrDefault(x => x.OrderId == orderId && x.IdempotencyKey == idempotencyKey);
			if (item == null)
			{
				return;
			}

			_orders.Remove(item);
		}
	}
}
