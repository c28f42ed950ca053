/*
 * Carries string fields that PaymentCustomerDetails nests under "rro"; Newtonsoft.Json fills each
 * from the key named in its attribute.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Dto
{
    public class Rro
    {
        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }
        
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        /// <summary>
        /// This JSON key is all lowercase "authcode", unlike the camelCase keys around it.
        /// </summary>
        [JsonProperty("authcode")]
        public string Authcode { get; set; }

        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }

        [JsonProperty("rrnDebit")]
        public string RrnDebit { get; set; }

        [JsonProperty("maskedCard")]
        public string MaskedCard { get; set; }

        [JsonProperty("cardType")]
        public string CardType { get; set; }
    
    }
}
