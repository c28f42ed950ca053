/*
 * Groups payment details read from JSON: a country string, a nested Card, an order number string
 * and a nested Rro object.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Dto
{
    public class PaymentCustomerDetails
    {
        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("card")]
        public Card Card { get; set; }

        [JsonProperty("paymentOrderNum")]
        public string PaymentOrderNum { get; set; }

        [JsonProperty("rro")]
        public Rro Rro { get; set; }
    }
}
