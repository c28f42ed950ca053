/*
 * Maps a paid item from JSON with the same id, name, price, amount and resultSum keys as
 * ReceivedModifier, plus its modifiers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class ReceivedPayedItem
    {
        [JsonProperty("id")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public int Price { get; set; }

        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("resultSum")]
        public int ResultSum { get; set; }

        /// <summary>
        /// No initializer, so this stays null when the key is absent.
        /// </summary>
        [JsonProperty("modifiers")]
        public List<ReceivedModifier> Modifiers { get; set; }

    }
}
