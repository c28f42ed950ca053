/*
 * Tip settings of a payment: a payment type, a dish or surcharge id, a dish flag and an integer
 * amount. The id fields are nullable, so each may be absent or null in the request.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class TipsInfo
    {
        [JsonProperty("paymentTypeId")]
        public Guid? PaymentTypeId { get; set; }
        [JsonProperty("tipsIsDish")]
        public bool TipsIsDish { get; set; }
        [JsonProperty("tipsDishId")]
        public Guid? DishId { get; set; }
        [JsonProperty("tipsSurchargeId")]
        public Guid? SurchargeId { get; set; }
        [JsonProperty("tipsAmount")]
        public int Amount { get; set; }
    }
}
