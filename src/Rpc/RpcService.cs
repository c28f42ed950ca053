/*
 * Hosts the JSON-RPC connection over a WebSocket and pushes remains updates to the peer. Start,
 * which has the shape of a connection event handler, builds a JsonRpc on the event's socket and
 * exposes RpcMethods to it. It also sends the JSON-RPC trace to the plugin log and keeps the
 * instance in _jsonRpc until the connection completes. Both SendRemains overloads call the peer
 * through that field, so they reach whichever connection Start set up last.
 */
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;
using StreamJsonRpc;
using Newtonsoft.Json.Linq;

using LormeDor.Front.ChoiceQr.Dto;
using LormeDor.Front.ChoiceQr.Remains;
using LormeDor.Front.ChoiceQr.Rpc;
using System.Diagnostics;
using LormeDor.Front.ChoiceQr.WebSocket;
using Resto.Front.Api;
using LormeDor.Front.ChoiceQr.Services.Helpers;

namespace LormeDor.Front.ChoiceQr.Rpc
{
    public class RpcService
    {
        private readonly PluginLogger _logger;
        /// <summary>
        /// Replaced on every Start and read by both SendRemains overloads.
        /// </summary>
        private JsonRpc _jsonRpc;

        private readonly string _source = nameof(RpcService);

        public RpcService(PluginLogger logger)
        {
            _logger = logger;
        }

        public void Start(object sender = null, ConnectionEventArgs e = null)
        {
            Task.Run(async () =>
            {
                // The local copy lets finally dispose the instance this call created, even if a
                // later Start has already replaced _jsonRpc.
                JsonRpc jsonRpc = null;
                try
                {
                    var messageHandler = new WebSocketMessageHandler(e.WebSocket);
                    // When the connection closes, methods still running locally are cancelled;
                    // verbose tracing feeds the listener added below.
                    _jsonRpc = jsonRpc = new JsonRpc(messageHandler)
                    {
                        CancelLocallyInvokedMethodsWhenConnectionIsClosed = true,
                        TraceSource = new TraceSource("Iiko / ChoiceQr", SourceLevels.Verbose)
                    };
                    _jsonRpc.TraceSource.Listeners.Add(new RpcTraceListener(_logger)); 
                    _jsonRpc.AddLocalRpcTarget(new RpcMethods());
                    
                    _jsonRpc.StartListening();

                    _logger.LogInfo("Listening...", _source);

                    // Completes only when the connection ends, so the "Stopped." log and disposal
                    // follow the end of the session.
                    await _jsonRpc.Completion;
                    _logger.LogInfo("Stopped.", _source);
                }
                catch (Exception exception)
                {
                    ExceptionHelper.Handle(exception);
                }
                finally
                {
                    jsonRpc?.Dispose();
                }
            });
        }
        
        /// <summary>
        /// Fire-and-forget notification. Failures, including a call made before any connection
        /// exists, go to ExceptionHelper and not to the caller.
        /// </summary>
        public void SendRemains(RemainsInfo remainsForSending)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _jsonRpc.InvokeAsync("RemainingAmountsChanged", remainsForSending);
                }
                catch (Exception e)
                {
                    ExceptionHelper.Handle(e);
                }
            });
        }
        
        /// <summary>
        /// Same pattern as above, sending the whole list to the peer's "sync-stop-list" method.
        /// </summary>
        public void SendRemains(RemainsList remainsList)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _jsonRpc.InvokeAsync("sync-stop-list", remainsList);
                }
                catch (Exception e)
                {
                    ExceptionHelper.Handle(e);
                }
            });
        }

        

        
    }

}
