/*
 * Payment method and amount of a PAY_ORDER request with optional tip settings; amounts here are
 * integers, not decimals.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class PaymentInfo
    {
        [JsonProperty("paymentTypeId")]
        public Guid PaymentTypeId { get; set; }
        [JsonProperty("paymentAmount")]
        public int PaymentAmount { get; set; }
        [JsonProperty("tipsInfo")]
        public TipsInfo Tips { get; set; }
    }
}
