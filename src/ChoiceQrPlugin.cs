/*
 * Plugin entry point whose constructor starts everything in order: global exception logging, a
 * plugins-menu button, connection and config checks, the websocket RPC services, a remains
 * observer sent after a five-second pause, the cheque printing handler and the delivery order
 * subscriptions. Each service or subscription goes into _disposables, and Dispose releases them
 * together. Any exception during startup goes to ExceptionHelper.Handle, and only what was added
 * before the failure is later disposed.
 */
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using System;
using System.Collections.Generic;
using System.Threading;
using LormeDor.Front.ChoiceQr.IikoApi;
using LormeDor.Front.ChoiceQr.Remains;
using LormeDor.Front.ChoiceQr.Services.Helpers;

namespace LormeDor.Front.ChoiceQr
{
    [PluginLicenseModuleId(21016318)]
    public class ChoiceQrPlugin : IFrontPlugin, IDisposable
    {
        #region fields

        private readonly PluginLogger _logger;
        private readonly WebSocketRpcManager _webSocketRpcManager;
        /// <summary>
        /// Everything to release on unload, filled by the constructor in startup order.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        #endregion

        #region constructor

        public ChoiceQrPlugin()
        {
            try
            {
                // Registered first so that exceptions thrown later on other threads or in
                // unobserved tasks are logged.
                UnhandledExceptionHandler.Handle();
                _logger = new PluginLogger();
                AddShowInfoButton();

                IikoApiClient.Instance.CheckConnectionSettings();
                IikoConfigHelper.CheckIikoConfigSetting();

                _webSocketRpcManager = WebSocketRpcManager.Current;
                _webSocketRpcManager.StartServices(_logger);
                _disposables.Add(_webSocketRpcManager);

                // Blocks the constructor for five seconds before the remains are sent.
                Thread.Sleep(5000);

                var remainsObserver = new RemainsObserver(_logger);
                remainsObserver.SendRemainsWhenPluginStarted();
                _disposables.Add(remainsObserver);

                _disposables.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrintHelper.OnPrinting));
                // Reading Subscription runs DeliveryOrderHandler's static constructor if it has
                // not run yet, which is where its notification subscriptions are created.
                _disposables.Add(DeliveryOrderHandler.Subscription);

                PluginContext.Log.Info("Plugin started");
                PluginContext.Operations.AddNotificationMessage("Плагин запущен!", nameof(ChoiceQrPlugin));
            }
            catch (Exception e)
            {
                ExceptionHelper.Handle(e);
            }
        }

        #endregion

        #region public  methods

        public void Dispose()
        {
            foreach (var disposable in _disposables)
            {
                // Disposed in the order they were added.
                disposable?.Dispose();
            }
            PluginContext.Log.Info("Plugin Disposed");
        }

        #endregion

        #region private methods

        private void AddShowInfoButton()
        {
            // The returned disposable is kept so the button is released with the rest on Dispose;
            // pressing it writes table, flexible discount and open-price product info to the log.
            _disposables.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                "ChoiceQR: Показать инфо для настройки в логе",
                (data) =>
                {
                    PluginContext.Log.Info(IikoHelper.GetTablesInfo());
                    PluginContext.Log.Info(IikoHelper.GetFlexibleDiscountsInfo());
                    PluginContext.Log.Info(IikoHelper.GetOpenPriceProductsInfo());
                }));
        }

        #endregion
    }
}
