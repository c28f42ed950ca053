/*
 * Binds a JSON "discount_sum" value to the decimal DiscountSum.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr
{
    public class Discount
    {
        [JsonProperty("discount_sum")]
        public decimal DiscountSum { get; set; }
    }
}
