/*
 * Holds one shared pair of services: StartServices creates the RpcService, hands it to a new
 * WebSocketService and starts that socket service. RpcService stays null until StartServices has
 * run, and Dispose releases the socket service alone.
 */
using System;
using LormeDor.Front.ChoiceQr.Rpc;
using LormeDor.Front.ChoiceQr.WebSocket;

namespace LormeDor.Front.ChoiceQr
{
    public class WebSocketRpcManager : IDisposable
    {
        private static WebSocketRpcManager _current;
        private WebSocketService _webSocketService;
        private RpcService _rpcService;

        public static WebSocketRpcManager Current => _current ?? (_current = new WebSocketRpcManager());

        public RpcService RpcService => _rpcService;

        public void StartServices(PluginLogger logger)
        {
            _rpcService = new RpcService(logger);
            _webSocketService = new WebSocketService(_rpcService, logger);
            _webSocketService.Start();
        }

        public void Dispose()
        {
            _webSocketService.Dispose();
        }
    }
}
