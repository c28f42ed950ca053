/*
 * Reads the plugin's settings from the application's appSettings and exposes them through a lazily
 * created, lock-guarded singleton. The first read of Current runs the private constructor, and
 * since every property is get-only the values stay fixed afterwards. If that constructor throws,
 * _current stays null and the next read of Current tries again.
 */
using System;
using System.Configuration;
using LormeDor.Front.ChoiceQr.Services;

namespace LormeDor.Front.ChoiceQr
{
    public class PluginConfigSettings
    {
        private static object _lock = new object();
        private static PluginConfigSettings _current;

        private PluginConfigSettings()
        {
            WebSocketAddress = ConfigurationManager.AppSettings["WebSocketAddress"];
            AuthHeaderName = ConfigurationManager.AppSettings["AuthHeaderName"];
            AuthHeaderValue = ConfigurationManager.AppSettings["AuthHeaderValue"];
            // Only "true" in any letter case enables it; a missing key or any other value gives
            // false.
            IsDualFiscalSupport = string.Equals(ConfigurationManager.AppSettings["DualFiscalSupport"], "true", StringComparison.OrdinalIgnoreCase);
            IikoOfficeServerAddress = ConfigurationManager.AppSettings["IikoOfficeServerAddress"];
            IikoOfficeServerPort = ConfigurationManager.AppSettings["IikoOfficeServerPort"];
            IikoOfficeLogin = ConfigurationManager.AppSettings["IikoOfficeLogin"];
            IikoOfficePassword = ConfigurationManager.AppSettings["IikoOfficePassword"];
            DefaultIikoStreet = ConfigurationManager.AppSettings["DefaultIikoStreet"];
            // Guid.Parse and int.Parse throw on a missing or malformed value, so a bad value here
            // or in MinQuantityBeforeSoldOut makes Current throw without the user-facing message
            // used for the two ids below.
            DiscountIdForExternalDeliveryOrder = Guid.Parse(ConfigurationManager.AppSettings["DiscountIdForExternalDeliveryOrder"]);
            UserPIN = ConfigurationManager.AppSettings["UserPIN"];
            MinQuantityBeforeSoldOut = int.Parse(ConfigurationManager.AppSettings["MinQuantityBeforeSoldOut"]);

            // Any failure, a missing key included, is turned into a UserDefinedException whose
            // message asks the user to check the discount id in the configuration file.
            try
            {
                var discountId = ConfigurationManager.AppSettings["FlexibleDiscountId"];
                FlexibleDiscountId = Guid.Parse(discountId);
            }
            catch
            {
                throw new UserDefinedException(
                    "Проверьте id скидки в конфигурационном файле.");
            }

            // Handled the same way as the discount id, with a message about the surcharge id.
            try
            {
                var surchargeId = ConfigurationManager.AppSettings["FlexibleSurchargeId"];
                FlexibleSurchargeId = Guid.Parse(surchargeId);
            }
            catch
            {
                throw new UserDefinedException(
                    "Проверьте id надбавки в конфигурационном файле.");
            }
        }

        public static PluginConfigSettings Current
        {
            get
            {
                // The lock makes concurrent first reads build the settings only once.
                lock (_lock)
                {
                    return _current ?? (_current = new PluginConfigSettings());
                }
            }
        }

        public string WebSocketAddress { get; }
        public string AuthHeaderName { get; }
        public string AuthHeaderValue { get; }
        public bool IsDualFiscalSupport { get; }
        public string IikoOfficeServerAddress { get; }
        public string IikoOfficeServerPort { get; }
        public string IikoOfficeLogin { get; }
        public string IikoOfficePassword { get; }
        public string DefaultIikoStreet { get; }
        public string UserPIN { get; }
        public int MinQuantityBeforeSoldOut { get; }
        public Guid FlexibleDiscountId { get; }
        public Guid FlexibleSurchargeId { get; }
        public Guid DiscountIdForExternalDeliveryOrder { get; }
    }
}
