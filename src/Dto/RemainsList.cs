/*
 * Holds a JSON list of products under the key "items", each pairing a product Guid with a sold-out
 * flag.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQr.Dto
{
    public class RemainsList
    {
        [JsonProperty("items")] 
        public List<RemainsProduct> ProductsStopList;

        /// <summary>
        /// The list starts empty rather than null.
        /// </summary>
        public RemainsList()
        {
            ProductsStopList = new List<RemainsProduct>();
        }
    }
    
    public class RemainsProduct
    {
        [JsonProperty("id")]
        public Guid ProductId { get; set; }

        [JsonProperty("soldOut")]
        public bool SoldOut { get; set; }
    }
}
