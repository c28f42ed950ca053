/*
 * JSON shape of one product entry from the product list, mapping id, name and placeType to typed
 * properties.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.IikoApi
{
    public class ProductCookingPlace
    {
        [JsonProperty("id")]
        public Guid ProductId { get; set; }
    
        [JsonProperty("name")]
        public string ProductName { get; set; }

        [JsonProperty("placeType")]
        public Guid CookingPlaceTypeId { get; set; }
    }
}
