/*
 * Carries a discount or adjustment as JSON: its name, code, sums and values, with keys set by
 * Newtonsoft.Json attributes; DiscountRatio maps to the key "discount".
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.ChoiceQR.ProcessingRequests.DTOs
{
    public class Discount
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("adjustmentSum")]
        public decimal AdjustmentSum { get; set; }

        [JsonProperty("discountSum")]
        public decimal DiscountSum { get; set; }

        [JsonProperty("discount")]
        public DiscountValue DiscountRatio { get; set; }

        [JsonProperty("adjustment")]
        public AdjustmentValue Adjustment { get; set; }

    }
}
