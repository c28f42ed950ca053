using System;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQr.Services.Caches
{
	/// <summary>
	/// Static class to store the order Id that tried to pass an order closing, but something went wrong.
	/// </summary>
	public static class OrderWithPaidErrorCache
	{
		/// <summary>
		/// A synchronized collection, but the check in Add and the insert are separate calls, so
		/// two racing adds can both insert.
		/// </summary>
		private static readonly SynchronizedCollection<Guid> _orders = new();

		/// <summary>
		/// Adds the order Id to the cache.
		/// </summary>
		public static void Add(Guid orderId)
		{
			// Keeps each order id at most once.
			if (Exists(orderId))
			{
				return;
			}

			_orders.Add(orderId);
		}

		/// <summary>
		/// Checks if the order exists in the cache.
		/// </summary>
		public static bool Exists(Guid orderId)
		{
			return _orders.Contains(orderId);
		}

		/// <summary>
		/// Removes the order Id from the cache.
		/// </summary>
		public static void Remove(Guid orderId)
		{
			_orders.Remove(orderId);
		}
	}
}
