/*
 * Turns live order lines into Item records and compares them with paid entries from PayDetails.
 * GetItems rereads the order through plugin operations and turns each non-deleted product or
 * compound line, with its non-deleted modifiers, into an Item. Grouping merges lines of the same
 * product and modifier set. The two partial-payment checks work on those groups, while the payment
 * mapping works on the ungrouped lines. AddItemToOrder goes the other way: inside an edit session
 * it adds an Item's product and modifiers to a new order stub, taking the product object from a
 * matching line of the source order.
 */
namespace LormeDor.Front.ChoiceQr.Services.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using LormeDor.Front.ChoiceQr.Rpc.Models;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Editors;
    using Resto.Front.Api.Editors.Stubs;

    public static class ItemsHelper
    {
        /// <summary>
        /// Scans the source order for the first root line whose product, or whose compound primary
        /// product, matches the item's product ID, and adds one line built from it. If nothing
        /// matches, nothing is added and no error is raised.
        /// </summary>
        public static void AddItemToOrder(
            IOrder sourceOrder,
            INewOrderStub newOrderStub,
            Item itemToAdd,
            IEditSession session,
            IOrderGuestItemStub guestStub)
        {
            foreach (var rootItem in sourceOrder.Items)
            {
                var productItem = rootItem as IOrderProductItem;
                if (productItem != null && productItem.Product.Id == itemToAdd.ProductId)
                {
                    // The product object comes from the order line, while the amount and size come
                    // from the requested item.
                    var productItemStub = session.AddOrderProductItem(
                        itemToAdd.Amount,
                        productItem.Product,
                        newOrderStub,
                        guestStub,
                        itemToAdd.Size);
                    FillItemModifiersInOrder(itemToAdd, session, newOrderStub, productItemStub);
                    return;
                }

                var compoundItem = rootItem as IOrderCompoundItem;
                if (compoundItem != null && compoundItem.PrimaryComponent.Product.Id == itemToAdd.ProductId)
                {
                    // A compound item needs its primary component added separately before
                    // modifiers can be attached to it; it is added as one unit, so the requested
                    // amount is set afterwards.
                    var compoundItemStub = session.AddOrderCompoundItem(compoundItem.PrimaryComponent.Product, newOrderStub, guestStub, itemToAdd.Size);
                    session.AddPrimaryComponent(compoundItem.PrimaryComponent.Product, newOrderStub, compoundItemStub);
                    session.ChangeOrderCookingItemAmount(itemToAdd.Amount, compoundItemStub, newOrderStub);
                    FillItemModifiersInOrder(itemToAdd, session, newOrderStub, compoundItemStub);
                    return;
                }
            }
        }

        public static bool IsOrderContainOnlyPartiallyPaidItems(IOrder order, PayDetails payDetails)
        {
            var orderItems = GetItemsGroupedByProductId(order);

            // If the number of paid entries differs from the number of groups, the check fails
            // before any lookup.
            if (payDetails.Items.Count != orderItems.Count)
            {
                return false;
            }
            foreach (var paidItem in payDetails.Items)
            {
                // The group with the same product and the same modifier set as the paid entry.
                var orderItem = orderItems.Find(oi => oi.ProductId == paidItem.ProductId
                                                      && oi.Modifiers.Count == (paidItem.Modifiers?.Count ?? 0)
                                                      && oi.Modifiers.All(m => paidItem.Modifiers.Any(pm => pm.ProductId == m.ProductId)));
                if (orderItem == null)
                {
                    return false;
                }

                // The amounts must be equal, so a group holding more than the paid amount also
                // fails. Example: two separate lines of one coffee each, with the same modifiers,
                // group into coffee 2. A paid coffee 2 passes and a paid coffee 1 fails.
                if (paidItem.Amount != orderItem.Amount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Looser check: each paid entry needs some group of that product holding at least its
        /// amount, whose modifiers all appear among the paid entry's modifiers. Extra paid
        /// modifiers and unpaid groups are allowed. An empty paid list gives true.
        /// </summary>
        public static bool IsOrderContainRequiredPartiallyPaidItems(IOrder order, PayDetails payDetails)
        {
            var orderItems = GetItemsGroupedByProductId(order);

            return payDetails.Items.All(
                paidItem => orderItems.Any(
                    orderItem => orderItem.ProductId == paidItem.ProductId
                                 && orderItem.Amount >= paidItem.Amount
                                 && orderItem.Modifiers.All(
                                     orderItemModifier =>
                                         paidItem.Modifiers.Any(paidItemModifier => paidItemModifier.ProductId == orderItemModifier.ProductId))));
        }

        /// <summary>
        /// Merges lines with the same product ID and the same set of modifier IDs into one Item
        /// with summed amount and sum. Its line ID is null, and its name, size and price come from
        /// the first line of the group.
        /// </summary>
        public static List<Item> GetItemsGroupedByProductId(IOrder rawOrder)
        {
            var result = new List<Item>();
            var items = GetItems(rawOrder);
            // The key joins sorted modifier IDs, so lines whose modifiers were added in a
            // different order still fall into one group.
            var groupedItems = items.GroupBy(x => new { x.ProductId, ModifierStringView = GetModifiersStringView(x.Modifiers) });

            foreach (var itemGroup in groupedItems)
            {
                // Modifiers across the group's lines are merged by product ID. Name, price and
                // group come from the first modifier, and amounts and sums are added.
                var allModifiers = itemGroup.SelectMany(x => x.Modifiers).GroupBy(x => x.ProductId);
                var modifiers = new List<ItemModifier>();
                foreach (var group in allModifiers)
                {
                    var modifier = group.First();
                    var amount = group.Sum(x => x.Amount);
                    var resultSum = group.Sum(x => x.ResultSum);
                    var newModifier = new ItemModifier(modifier.ProductId, modifier.Name, modifier.Price, amount, resultSum, modifier.GroupId);
                    modifiers.Add(newModifier);
                }

                var amountProduct = itemGroup.Sum(x => x.Amount);
                var resultSumProduct = itemGroup.Sum(x => x.ResultSum);
                var productItem = itemGroup.First();
                var newProductItem = new Item(null, productItem.ProductId, productItem.Name, productItem.Size, productItem.Price, resultSumProduct, amountProduct, modifiers);
                result.Add(newProductItem);
            }

            return result;
        }

        public static List<Item> GetItems(IOrder rawOrder)
        {
            var result = new List<Item>();
            // The order is fetched again by ID, so the lines come from that fetched order rather
            // than from the passed object.
            var order = PluginContext.Operations.GetOrderById(rawOrder.Id);

            foreach (var rootItem in order.Items.Where(x => !x.Deleted).ToList())
            {
                var item = GetItemWithModifiersFromOrderItem(rootItem);
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// For each paid entry, takes order lines of that product whose modifiers are all in the
        /// paid entry, and takes amounts from them in order; a line taken for one entry is not
        /// taken again for a later one.
        /// </summary>
        public static List<Item> GetPaidItemsMappedWithOrderItems(IOrder partiallyPaidOrder, PayDetails payDetails)
        {
            var result = new List<Item>();
            var items = GetItems(partiallyPaidOrder);

            foreach (var receivedPaidItem in payDetails.Items)
            {
                // Candidates keep the order that GetItems produced. A paid entry with extra
                // modifiers does not exclude a line.
                var possibleOrderItems = items.Where(
                    itemInOrder => itemInOrder.ProductId == receivedPaidItem.ProductId
                                   && itemInOrder.Modifiers.All(
                                       modifierInOrder =>
                                           receivedPaidItem.Modifiers.Any(paidModifier => paidModifier.ProductId == modifierInOrder.ProductId))).ToList();
                var orderItemsForPaidItem = GetOrderItemsMappedWithReceivedPaidItem(receivedPaidItem, possibleOrderItems);
                result.AddRange(orderItemsForPaidItem);
                // Every returned line is removed, including one that was cut, so a later paid
                // entry of the same product cannot reuse it. The uncut remainder of that line is
                // not put back.
                items.RemoveAll(orderItemsForPaidItem.Contains);
            }

            return result;
        }

        /// <summary>
        /// Adds each modifier under the given root item stub. A modifier whose product is not found
        /// is logged and skipped, and the remaining modifiers are still added.
        /// </summary>
        private static void FillItemModifiersInOrder(Item item, IEditSession session, INewOrderStub orderStub, INewOrderRootItemStub itemStub)
        {
            foreach (var modifier in item.Modifiers)
            {
                var productModifier = PluginContext.Operations.TryGetProductById(modifier.ProductId);
                if (productModifier == null)
                {
                    PluginContext.Log.Error($"Modifier product with ID {modifier.ProductId} Name {modifier.Name} not found.");
                    continue;
                }
                IProductGroup productGroup = null;

                // A missing or empty group ID leaves the product group null, and it is passed on
                // as null.
                if (modifier.GroupId.HasValue)
                {
                    if (!modifier.GroupId.Equals(Guid.Empty))
                    {
                        productGroup = PluginContext.Operations.TryGetProductGroupById(modifier.GroupId.Value);
                    }
                }

                // Passing the stub as dynamic makes the AddOrderModifierItem overload be chosen at
                // run time from the stub's actual type.
                dynamic dynamicItemStub = itemStub;
                // The decimal-to-int cast truncates, so an amount of 1.5 is added as 1.
                session.AddOrderModifierItem((int)modifier.Amount, productModifier, productGroup, orderStub, dynamicItemStub);
            }
        }    

        /// <summary>
        /// Product lines take price and sum from the line itself. Compound lines take them from the
        /// primary component, but take amount and size from the compound line and use its common
        /// modifiers. Deleted modifiers are left out in both cases.
        /// </summary>
        private static Item GetItemWithModifiersFromOrderItem(IOrderRootItem orderItem)
        {
            var productItem = orderItem as IOrderProductItem;
            if (productItem != null)
            {
                return new Item(
                    productItem.Id,
                    productItem.Product.Id,
                    productItem.Product.Name,
                    productItem.Size,
                    productItem.Price,
                    productItem.ResultSum, 
                    productItem.Amount,
                    productItem.AssignedModifiers.Where(x => !x.Deleted)
                        .Select(m => CreateModifier(m)).ToList());
            }

            var compoundItem = orderItem as IOrderCompoundItem;
            if (compoundItem != null)
            {
                var filteredCommonModifiers = compoundItem.CommonModifiers.Where(x => !x.Deleted).ToList();

                return new Item(
                    compoundItem.Id,
                    compoundItem.PrimaryComponent.Product.Id,
                    compoundItem.PrimaryComponent.Product.Name,
                    compoundItem.Size,
                    compoundItem.PrimaryComponent.Price,
                    compoundItem.PrimaryComponent.ResultSum, 
                    compoundItem.Amount,
                    filteredCommonModifiers.Select(m => CreateModifier(m)).ToList());
            }

            // Any other root item type throws, and the exception ends GetItems for the whole
            // order.
            throw new Exception($"Неопределенный тип продукта: {orderItem}");
        }

        /// <summary>
        /// The group ID is null when the modifier has no product group.
        /// </summary>
        private static ItemModifier CreateModifier(IOrderModifierItem orderModifier)
        {
            return new ItemModifier(
                orderModifier.Product.Id,
                orderModifier.Product.Name,
                orderModifier.Price,
                orderModifier.Amount,
                orderModifier.ResultSum,
                orderModifier.ProductGroup?.Id);
        }

        /// <summary>
        /// Sorting by product ID makes the key depend only on which modifiers are present, not on
        /// their order. A repeated ID appears twice in the key.
        /// </summary>
        private static string GetModifiersStringView(List<ItemModifier> modifiers)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            
            foreach (var modifier in modifiers.OrderBy(x => x.ProductId))
            {
                result.Append(modifier.ProductId);
            }

            return result.ToString();
        }

        /// <summary>
        /// Takes candidate lines in order until the paid amount is used up. A line no larger than
        /// the remainder is taken whole, and the first larger line is cut down to the remainder.
        /// Example: paid 3 against two lines of amount 2 and sum 10. The first line is taken whole,
        /// leaving 1, and the second is cut to amount 1 and sum 5. If the candidates hold less than
        /// the paid amount, all of them are returned.
        /// </summary>
        private static List<Item> GetOrderItemsMappedWithReceivedPaidItem(ReceivedPayedItem receivedPaidItem, List<Item> possibleOrderItems)
        {
            var result = new List<Item>();
            decimal paidItemAmount = receivedPaidItem.Amount;

            foreach (var orderItem in possibleOrderItems)
            {
                // A paid amount of zero at the start returns an empty list.
                if (paidItemAmount == 0)
                {
                    break;
                }

                if (orderItem.Amount <= paidItemAmount)
                {
                    result.Add(orderItem);
                    paidItemAmount -= orderItem.Amount;
                }
                else if (orderItem.Amount > paidItemAmount)
                {
                    // This changes the Item from the passed list itself; its sum and its modifiers'
                    // amounts and sums are cut in the same proportion as its amount.
                    orderItem.ResultSum = orderItem.ResultSum * paidItemAmount / orderItem.Amount;
                    // Modifier amounts and sums are scaled by the same ratio as the line's own
                    // amount.
                    foreach (var modifier in orderItem.Modifiers)
                    {
                        modifier.Amount = modifier.Amount * paidItemAmount / orderItem.Amount;
                        modifier.ResultSum = modifier.ResultSum * paidItemAmount / orderItem.Amount;
                    }
                    // The amount is set only after scaling, because each of the divisions above
                    // uses the old amount.
                    orderItem.Amount = paidItemAmount;

                    result.Add(orderItem);
                    // After a cut the remainder is zero, so the next iteration stops the loop.
                    paidItemAmount -= orderItem.Amount;
                }
            }

            return result;
        }
    }
}
