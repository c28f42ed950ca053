using System;
using System.Linq;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Front.ChoiceQr.Services.Helpers
{
    /// <summary>
    /// Helper to work with iiko backOffice.
    /// Used to retrieve with the data our plugin needs to checkout orders,
    /// perform login with a different pin code, etc.
    /// </summary>
    public static class IikoHelper
    {
        /// <summary>
        /// Checks if the table with the given id exists in the backOffice data.
        /// </summary>
        /// <param name="tableId">The Id of the table to check.</param>
        /// <returns><c>True</c> if the table exists; <c>False</c> otherwize.</returns>
        public static bool CheckTableExists(Guid tableId) =>
            PluginContext.Operations.GetRestaurantSections()
                .SelectMany(s => s.Tables)
                .FirstOrDefault(t => t.Id == tableId) != null;

        /// <summary>
        /// Gets all the table of a backOffice in a readable way.
        /// </summary>
        /// <returns>String with all the tables information.</returns>
        public static string GetTablesInfo()
        {
            // Built fresh per call and never cached, so a change to sections or tables in the back
            // office shows up in the next call.
            StringBuilder message = new StringBuilder();
            // The leading newline puts the block on its own lines when appended to a log entry.
            message.AppendLine("\n---------------------");
            message.AppendLine("Tables info:");
            foreach (var section in PluginContext.Operations.GetRestaurantSections())
            {
                message.Append("Section name: ").AppendLine(section.Name);

                foreach (var table in section.Tables)
                {
                    message.Append("\tTable number: ").Append(table.Number)
                        .Append("; Table Id: ").Append(table.Id).AppendLine();
                }
            }

            message.AppendLine("---------------------");
            return message.ToString();
        }

        /// <summary>
        /// Receives the currently active discounts with flexible target sum.
        /// </summary>
        /// <returns>Formatted string for simpler logging.</returns>
        public static string GetFlexibleDiscountsInfo()
        {
            // Only active discounts whose target sum is flexible are listed; with none, only the
            // header line is returned.
            var discounts = PluginContext.Operations.GetDiscountTypes()
                .Where(x => x.IsActive && x.DiscountByFlexibleSum).ToList();

            // Starts with a newline so the list begins on a fresh line in the log.
            StringBuilder data = new StringBuilder("\n");
            data.AppendLine("Flexible discounts:");

            foreach (var discount in discounts)
            {
                data.Append("Discount name: ").Append(discount.Name).Append(". Id: ").Append(discount.Id)
                    .AppendLine();
            }

            return data.ToString();
        }

        /// <summary>
        /// Receives the currently active dishes with open price.
        /// </summary>
        /// <returns>Formatted string for simpler logging.</returns>
        public static string GetOpenPriceProductsInfo()
        {
            // Only active products that allow an open price are listed, since a tip added as a
            // dish needs its price set at add time.
            var products = PluginContext.Operations.GetActiveProducts()
                .Where(x => x.CanSetOpenPrice).ToList();

            StringBuilder message = new StringBuilder();
            message.AppendLine("\n---------------------");
            message.AppendLine("Dishes with free price:");

            foreach (var product in products)
            {
                message.Append("Product name: ").Append(product.Name).Append(". Id: ")
                    .Append(product.Id).AppendLine();
            }

            message.AppendLine("---------------------");
            return message.ToString();
        }

        /// <summary>
        /// Retrieves credentials object to work with PluginContext.
        /// </summary>
        /// <returns><c>ICredentials</c> object.</returns>
        public static ICredentials GetCredentials() =>
            PluginContext.Operations.AuthenticateByPin(PluginConfigSettings.Current.UserPIN);

        /// <summary>
        /// Retrieves additional data for different payment types.
        /// </summary>
        /// <param name="paymentType">Which type of data needed.</param>
        /// <returns><c>IPaymentItemAdditionalData</c> object.</returns>
        public static IPaymentItemAdditionalData GetPaymentAdditionalData(IPaymentType paymentType)
        {
            // Kinds not listed in the switch leave this null, so callers get null additional data
            // for them.
            IPaymentItemAdditionalData data = null;
            switch (paymentType.Kind)
            {
                case PaymentTypeKind.Card:
                    // Card, credit and external payments each get their own data type, filled with
                    // empty placeholder values.
                    data = new CardPaymentItemAdditionalData { CardNumber = string.Empty };
                    break;
                case PaymentTypeKind.Credit:
                    data = new CreditPaymentItemAdditionalData { CounteragentUserId = Guid.Empty };
                    break;
                case PaymentTypeKind.External:
                    data = new ExternalPaymentItemAdditionalData { CustomData = string.Empty };
                    break;
            }

            return data;
        }

        /// <summary>
        /// Tries to submit all the changes made to an order.
        /// Returns <c>False</c> if the order is being edited at the moment.
        /// </summary>
        /// <param name="credentials">Credentials to communicate with PluginContext.</param>
        /// <param name="session">EditSession.</param>
        /// <param name="submittedEntities">Entities that were submitted to backOffice. 
        /// Some of them can get their own properties like Id.</param>
        /// <returns><c>True</c> if the order can be edited. <c>False</c> otherwise.</returns>
        public static bool TrySubmitOrderChanges(ICredentials credentials, IEditSession session, out ISubmittedEntities submittedEntities)
        {
            // An out parameter must be assigned on every path, including the caught exception.
            submittedEntities = null;
            try
            {
                // Throws EntityAlreadyInUseException while the order is open elsewhere; callers
                // can retry later.
                submittedEntities = PluginContext.Operations.SubmitChanges(session, credentials);
                return true;
            }
            catch (EntityAlreadyInUseException)
            {
                // Only the in-use case is turned into false; any other exception from the submit
                // still propagates.
                return false;
            }
        }
    }
}
