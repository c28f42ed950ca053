/*
 * JSON DTOs: RemainsInfo holds the "products" array, and each ProductRemain carries a product id
 * and an allowedForSale flag.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Remains
{
    public class RemainsInfo
    {
        [JsonProperty("products")]
        public List<ProductRemain> ProductRemains { get; set; }
    }
    
    public class ProductRemain
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("allowedForSale")]
        public bool AllowedForSale { get; set; }
    }
}
