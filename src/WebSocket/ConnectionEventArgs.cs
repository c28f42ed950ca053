/*
 * Event data carrying the WebSocket a connection event refers to.
 */
using System;
using System.Net.WebSockets;

namespace LormeDor.Front.ChoiceQr.WebSocket
{
    public class ConnectionEventArgs : EventArgs
    {
        public System.Net.WebSockets.WebSocket WebSocket { get; set; }
    }
}
