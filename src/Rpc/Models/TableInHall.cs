/*
 * Names a table and its hall, each by Guid and name, under the keys guid, name, hallGuid and
 * hallName.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class TableInHall
    {
        /// <summary>
        /// There is no parameterless constructor, so every instance is built with all four values.
        /// </summary>
        public TableInHall(Guid guid, string name, Guid hallGuid, string hallName)
        {
            Guid = guid;
            Name = name;
            HallGuid = hallGuid;
            HallName = hallName;
        }

        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("hallGuid")]
        public Guid HallGuid { get; set; }

        [JsonProperty("hallName")]
        public string HallName { get; set; }
    }
}
