/*
 * Holds an order's id, the ids of its tables and an idempotency key. The constructor sets all
 * three, and each stays publicly settable afterwards.
 */
namespace LormeDor.Front.ChoiceQr.Services.Models
{
    using System;
    using System.Collections.Generic;

    public class CurrentlyPayingOrder
    {
        public CurrentlyPayingOrder(Guid orderId, List<Guid> tableIds, string idempotencyKey)
        {
            OrderId = orderId;
            TableIds = tableIds;
            IdempotencyKey = idempotencyKey;
        }
        
        public Guid OrderId { get; set; }
        
        public List<Guid> TableIds { get; set; }
        
        public string IdempotencyKey { get; set; }
    }
}
