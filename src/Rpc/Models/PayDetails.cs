/*
 * Items a PAY_ORDER request pays for; the payment path uses them to choose partial or full
 * payment.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Front.ChoiceQr.Rpc.Models
{
    public class PayDetails
    {
        [JsonProperty("items")]
        public List<ReceivedPayedItem> Items { get; set; }
    }
}
