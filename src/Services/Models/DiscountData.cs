/*
 * Holds a discount percentage and a surcharge percentage as decimal values, with no logic.
 */
namespace LormeDor.Front.ChoiceQr.Services.Models
{
    public class DiscountData
    {
        public decimal DiscountPercent { get; set; }
        
        public decimal SurchargePercent { get; set; }
    }
}
