/*
 * Event data carrying a single message as a byte array.
 */
using System;

namespace LormeDor.Front.ChoiceQr.WebSocket
{
    public class MessageEventArgs : EventArgs
    {
        public byte[] Message { get; set; }
    }
}
