/*
 * Converts the items of a Resto order into Item DTOs that carry their modifiers. Product items
 * take their product, price and sum from themselves. Compound items take product, price and sum
 * from their primary component, with common and primary-component modifiers merged.
 */
using LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.ChoiceQR.ProcessingRequests
{
    public static class OrderHelper
    {
        /// <summary>
        /// Returns one Item per order item, in the order's own order; the order item's Id is passed
        /// first, and OrderMenager matches it against the paid items.
        /// </summary>
        public static List<Item> GetItems(IOrder rawOrder)
        {
            var items = new List<Item>();
            foreach (var item in rawOrder.Items)
            {
                items.Add(GetItemWithModifiersFromOrderItem(item));
            }
            return items;
        }
        /// <summary>
        /// Получить элемент с модификаторами из элемента заказа
        /// </summary>
        /// <param name="orderItem">Исходный элемент</param>
        private static Item GetItemWithModifiersFromOrderItem(IOrderRootItem orderItem)
        {
            switch ( orderItem )
            {
                case IOrderProductItem productItem:
                    return new Item(
                        productItem.Id,
                        productItem.Product.Id,
                        productItem.Product.Name,
                        productItem.Size,
                        productItem.Price,
                        productItem.ResultSum,
                        productItem.Amount,
                        productItem.AssignedModifiers.Select(m=>new ItemModifiers(m)).ToList()
                        );
                // Common modifiers come first, followed by the primary component's modifiers;
                // modifiers of any other components are not collected.
                case IOrderCompoundItem compoundOrderItem:
                    var commonModifiers = compoundOrderItem.CommonModifiers.ToList();                // Список общих модификаторов
                    var primaryComponentModifiers = compoundOrderItem.PrimaryComponent.Modifiers.ToList();     // Список основных компонентных модификаторов
                    var allModifiers = new List<IOrderModifierItem>();                      // Список всех модификаторов
                    allModifiers.AddRange(commonModifiers);
                    allModifiers.AddRange(primaryComponentModifiers);
                    return new Item(
                        compoundOrderItem.Id,
                        compoundOrderItem.PrimaryComponent.Product.Id,
                        compoundOrderItem.PrimaryComponent.Product.Name,
                        compoundOrderItem.Size,
                        compoundOrderItem.PrimaryComponent.Price,
                        compoundOrderItem.PrimaryComponent.ResultSum,
                        compoundOrderItem.Amount,
                        allModifiers.Select(m => new ItemModifiers(m)).ToList()
                        );
                // Any other root item type throws, so GetItems fails for the whole order.
                default:
                    throw new Exception($"Неопределенный тип продукта: {orderItem}");
            }
        }
    }
}
