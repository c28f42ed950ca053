/*
 * Tracks stop-list remaining amounts and pushes changes over the WebSocket RPC service. It takes a
 * snapshot of amounts when built. On each change notification it re-reads all amounts and diffs
 * them against the previous snapshot by product into added, changed and removed entries. It then
 * stores the new snapshot and turns the diff into a RemainsList of sold-out flags, sending only
 * non-empty lists. SendRemainsWhenPluginStarted sends the whole stored snapshot once. Send errors
 * are logged through the static logger, not rethrown.
 */
using LormeDor.Front.ChoiceQr.Dto;
using LormeDor.Front.ChoiceQr.Services;
using LormeDor.Front.ChoiceQr.WebSocket;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace LormeDor.Front.ChoiceQr.Remains
{
    internal class RemainsObserver: IDisposable
    {
        private static string _source = "StopListObserver";
        /// <summary>
        /// Compares pairs by product alone, so Except and Intersect ignore the amounts.
        /// </summary>
        private static readonly IEqualityComparer<KeyValuePair<IProduct, decimal>> RemainingsComparer =
            new ProductsComparer();

        /// <summary>
        /// Static, so every instance shares it; only the public constructor assigns it.
        /// </summary>
        private static PluginLogger _pluginLogger;
        private static RemainsObserver _instance;
        private readonly IDisposable _subscription;
        /// <summary>
        /// Field initializers run before the private constructor's body, so the first notification
        /// already has a baseline to diff against; ToDictionary throws if a product appears twice.
        /// </summary>
        private Dictionary<IProduct, decimal> _productRemainingAmount = PluginContext
            .Operations.GetStopListProductsRemainingAmounts()
            .ToDictionary(k => k.Key.Product, v => v.Value);

        /// <summary>
        /// Runs the private constructor first, then sets the shared logger; this instance is not
        /// stored in _instance.
        /// </summary>
        public RemainsObserver(PluginLogger logger) : this()
        {
            // The subscription is this object's own, so disposing it ends the subscription.
            _pluginLogger = logger;
        }


        // Создает подписку на события стоп-листа (новое блюдо, изменение остатка и т.д.) и отправляет изменения на сайт
        private RemainsObserver()
        {
            // Diff example: previous {A:3, B:1}, current {A:0, C:0.5} gives Added C, Changed A and
            // Deleted B. Intersect yields pairs from currentAmounts, so Changed compares new
            // values with old ones. Do then swaps in the new snapshot before the next Select runs.
            this._subscription = PluginContext.Notifications.StopListProductsRemainingAmountsChanged.Select(
                   _ => PluginContext
                       .Operations.GetStopListProductsRemainingAmounts()
                       .ToDictionary(k => k.Key.Product, v => v.Value))
                .Select(currentAmounts => new
                {
                    AddedProducts = currentAmounts.Except(_productRemainingAmount, RemainingsComparer).ToArray(),
                    ChangedProducts = currentAmounts.Intersect(_productRemainingAmount, RemainingsComparer)
                        .Where(x => x.Value - _productRemainingAmount[x.Key] != decimal.Zero).Select(x => x.Key)
                        .ToArray(),
                    DeletedProducts = _productRemainingAmount.Except(currentAmounts, RemainingsComparer).ToArray(),
                    RemainingAmounts = currentAmounts
                }).Do(changes => _productRemainingAmount = changes.RemainingAmounts)
                .Select(changes =>
                {
                    var currentRemainsList = new RemainsList();

                    if (changes.AddedProducts.Length != 0)
                    {
                        // Only new entries with amount ≤ 1 are sent, and they are marked sold out
                        // when ≤ 0: a new product at 0.5 is sent as not sold out, and one at 2 is
                        // not sent.
                        foreach (KeyValuePair<IProduct, decimal> addedProduct in changes.AddedProducts
                                     .Where(p => p.Value <= decimal.One))
                        {
                            currentRemainsList.ProductsStopList.Add(new RemainsProduct()
                            {
                                SoldOut = addedProduct.Value <= decimal.Zero,
                                ProductId = addedProduct.Key.Id
                            });
                        }
                    }

                    if (changes.ChangedProducts.Length != 0)
                    {
                        // _productRemainingAmount already holds the new amounts here. With a
                        // threshold of 2, a product going from 5 to 2 is marked sold out, and one
                        // going from 2 to 3 is marked not sold out.
                        foreach (IProduct changedProduct in changes.ChangedProducts
                                     .Where(p => _productRemainingAmount[p] <=
                                                 PluginConfigSettings.Current.MinQuantityBeforeSoldOut))
                        {
                            currentRemainsList.ProductsStopList.Add(new RemainsProduct()
                            {
                                SoldOut = true,
                                ProductId = changedProduct.Id
                            });
                        }
                        
                        foreach (IProduct changedProduct in changes.ChangedProducts
                                     .Where(p => _productRemainingAmount[p] >
                                                 PluginConfigSettings.Current.MinQuantityBeforeSoldOut))
                        {
                            currentRemainsList.ProductsStopList.Add(new RemainsProduct()
                            {
                                SoldOut = false,
                                ProductId = changedProduct.Id
                            });
                        }
                    }

                    if (changes.DeletedProducts.Length != 0)
                    {
                        // Products that left the stop list are reported as not sold out.
                        foreach (KeyValuePair<IProduct, decimal> deletedProduct in changes.DeletedProducts)
                        {
                            currentRemainsList.ProductsStopList.Add(new RemainsProduct()
                            {
                                SoldOut = false,
                                ProductId = deletedProduct.Key.Id
                            });
                        }
                    }

                    // The Where below drops empty lists, for example when the only added products
                    // had amounts above 1.
                    return currentRemainsList;
                }).Where(remainingProductList => remainingProductList.ProductsStopList.Any())
                .Subscribe(SendRemains);
                
        }


        /// <summary>
        /// Returns the stored instance, creating one with the private constructor on the first
        /// call; this path never sets _pluginLogger.
        /// </summary>
        public static RemainsObserver Initialize()
        {
            RemainsObserver instance = _instance ?? new RemainsObserver();
            _instance = instance;
            return instance;
        }

        // отправить текущий стоп-лист на сайт, если в стоп-листе есть записи
        public void SendRemainsWhenPluginStarted()
        {
            // An empty stop list sends nothing.
            if (_productRemainingAmount.Count > 0)
            {
                var remainsList = new RemainsList();
                
                foreach (KeyValuePair<IProduct, decimal> stopListProduct in _productRemainingAmount)
                {
                    // Unlike the change path, every entry is sent here, and sold out means an
                    // amount ≤ 0 rather than the configured minimum.
                    remainsList.ProductsStopList.Add(new RemainsProduct()
                    {
                        SoldOut = stopListProduct.Value <= decimal.Zero,
                        ProductId = stopListProduct.Key.Id
                    });
                }
                
                SendRemains(remainsList);
            }
        }
        
        
        /// <summary>
        /// If RpcService is null, nothing is sent and nothing is logged; exceptions from sending
        /// are only logged.
        /// </summary>
        private static void SendRemains(RemainsList remainsList)
        {
            try
            {
                WebSocketRpcManager.Current.RpcService?.SendRemains(remainsList);
            }
            catch (Exception ex)
            {
                _pluginLogger.LogError(ex.ToString(), _source);
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }

        private sealed class ProductsComparer : IEqualityComparer<KeyValuePair<IProduct, decimal>>
        {
            /// <summary>
            /// Equality and hash come from the product key alone, which keeps the two methods
            /// consistent.
            /// </summary>
            public bool Equals(KeyValuePair<IProduct, decimal> x, KeyValuePair<IProduct, decimal> y)
            {
                return Equals(x.Key, y.Key);
            }

            public int GetHashCode(KeyValuePair<IProduct, decimal> obj)
            {
                return obj.Key.GetHashCode();
            }
        }
    }
}
