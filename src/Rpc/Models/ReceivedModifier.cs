/*
 * Maps a modifier received as JSON: product Guid, name, integer price, amount and result sum, plus
 * an optional group Guid.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class ReceivedModifier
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
        /// Nullable, so a missing or null "groupId" leaves it null rather than Guid.Empty.
        /// </summary>
        [JsonProperty("groupId")]
        public Guid? GroupId { get; set; }
    }
}
