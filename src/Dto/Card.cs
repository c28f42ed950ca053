/*
 * Newtonsoft.Json maps this card object to the keys "type" and "last4".
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.ChoiceQr.Dto
{
    public class Card
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("last4")]
        public string Last4 { get; set; }
    }
}
