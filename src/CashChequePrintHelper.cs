/*
 * Builds the extra block printed after a cash cheque from card-payment details stored on the
 * order. OnPrinting is the handler subscribed to cheque printing notifications: it loads the order
 * by id, reads the JSON kept under the "rro" external data key, deserializes it into
 * PaymentCustomerDetails and passes the result to FillChequeAdditionalData, whose XML becomes
 * AfterCheque. Every failure path returns an empty CashCheque, so the cheque still prints, just
 * without the extra lines.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using System;
using System.Xml.Linq;
using LormeDor.Front.ChoiceQr.Dto;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr
{
    public class CashChequePrintHelper
    {
        private const string RroExternalDataKey = "rro";

        public static CashCheque OnPrinting(Guid orderId)
        {
            // Created before the try so that the early returns and the catch all hand back this
            // same empty cheque rather than null.
            var cashCheque = new CashCheque();
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                var rroExternalDataJson = order.TryGetOrderExternalDataByKey(RroExternalDataKey);

                if (String.IsNullOrEmpty(rroExternalDataJson))
                {
                    PluginContext.Log.Warn($"External data with key {nameof(RroExternalDataKey)}, for order number : {order.Number}, id {order.Id} is empty!");
                    return cashCheque;
                }

                // A JSON literal null deserializes to null and is caught by the next check;
                // malformed JSON throws and ends up in the catch.
                var paymentCustomerDetails = JsonConvert.DeserializeObject<PaymentCustomerDetails>(rroExternalDataJson);

                if (paymentCustomerDetails == null)
                {
                    PluginContext.Log.Error("Can't deserialize paymentInfo, return empty cheque");
                    return cashCheque;
                }

                cashCheque.AfterCheque = FillChequeAdditionalData(paymentCustomerDetails);

                return cashCheque;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in OnPrinting", ex);
                return cashCheque;
            }
        }

        /// <summary>
        /// Lays the markup out as a doc element: a separator line, seven f1 rows each holding a
        /// pair with a fixed label on the left and the Rro value on the right, then another
        /// separator. A null value makes the XAttribute constructor throw, which OnPrinting
        /// catches, leaving the cheque empty.
        /// </summary>
        private static XElement FillChequeAdditionalData(PaymentCustomerDetails paymentCustomerDetails)
        {
            var rro = paymentCustomerDetails.Rro;
            var afterCheque = new XElement("doc");

            afterCheque.Add(new XElement("line"));

            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "TerminalId"), new XAttribute("right", rro.TerminalId))));
            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "TransactionId"), new XAttribute("right", rro.TransactionId))));
            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "Authcode"), new XAttribute("right", rro.Authcode))));
            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "MerchantId"), new XAttribute("right", rro.MerchantId))));
            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "RrnDebit"), new XAttribute("right", rro.RrnDebit))));
            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "MaskedCard"), new XAttribute("right", rro.MaskedCard))));
            afterCheque.Add(new XElement("f1", new XElement("pair", new XAttribute("left", "CardType"), new XAttribute("right", rro.CardType))));

            afterCheque.Add(new XElement("line"));

            return afterCheque;
        }
    }
}
