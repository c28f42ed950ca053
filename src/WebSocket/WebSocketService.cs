/*
 * Keeps a client WebSocket open to the configured address, sending a configured auth header on the
 * handshake. Start connects once, then runs a background loop every second that checks local
 * network state and socket state. If the socket is neither open nor connecting, the loop raises
 * Disconnected, which stops the socket, and reconnects. The isPreviousConnected flag makes
 * Connected (wired to rpcService.Start) fire only on a change from disconnected to connected, and
 * Disconnected only on the reverse. Every connect attempt replaces the socket and the cancellation
 * source that the loop reads.
 */
using LormeDor.Front.ChoiceQr.Rpc;
using LormeDor.Front.ChoiceQr.Services.Helpers;
using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LormeDor.Front.ChoiceQr.WebSocket
{
    public class WebSocketService : IDisposable
    {
        /// <summary>
        /// Windows P/Invoke into wininet, used only to test whether the machine has a network
        /// connection.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        private readonly string authHeaderName;
        private readonly string authHeaderValue;
        private readonly string _source = "Websocket";
        private readonly PluginLogger _logger;
        private readonly Uri webSocketUri;
        private readonly string errorMessage = "Something went wrong in Websocket service.";

        private ClientWebSocket websocket;
        /// <summary>
        /// True from a raised Connected until the next raised Disconnected.
        /// </summary>
        private bool isPreviousConnected;

        private CancellationTokenSource cancelTokenSource;
        private CancellationToken cancelToken;

        public event EventHandler<ConnectionEventArgs> Connected;
        /// <summary>
        /// Private, and its only handler is StopWebSocket.
        /// </summary>
        private event EventHandler Disconnected;

        /// <summary>
        /// Settings are read once here; Connected is wired to the RPC service's Start.
        /// </summary>
        public WebSocketService(RpcService rpcService, PluginLogger logger)
        {
            webSocketUri = new Uri(PluginConfigSettings.Current.WebSocketAddress);
            authHeaderName = PluginConfigSettings.Current.AuthHeaderName;
            authHeaderValue = PluginConfigSettings.Current.AuthHeaderValue;
            _logger = logger;
            Connected += rpcService.Start;
            Disconnected += StopWebSocket;
        }

        /// <summary>
        /// The socket is replaced on every reconnect, and the old one is disposed, so callers
        /// should not keep this reference.
        /// </summary>
        public System.Net.WebSockets.WebSocket GetWebSocket() => websocket;

        /// <summary>
        /// StartWebSocket must run first: it creates the socket and token that the loop reads.
        /// </summary>
        public void Start()
        {
            StartWebSocket();
            StartExecuteTasks();
        }

        public void Dispose()
        {
            StopWebSocket();
            cancelTokenSource.Dispose();
        }

        private void StartWebSocket()
        {
            try
            {
                _logger.LogInfo("Starting...", _source);
                // The previous socket is released here too, as StopWebSocket runs only for one
                // that had connected.
                websocket?.Dispose();
                websocket = new ClientWebSocket();
                // The header is sent on the opening handshake request.
                websocket.Options.SetRequestHeader(authHeaderName, authHeaderValue);
                // Keep-alive frames go out every 120 seconds.
                websocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(120);
                // A new source per attempt, so a cancel from an earlier StopWebSocket does not
                // affect the fresh token the loop reads next.
                cancelTokenSource?.Dispose();
                cancelTokenSource = new CancellationTokenSource();
                cancelToken = cancelTokenSource.Token;
                // Blocks until the handshake finishes; a failed connect throws and is handled
                // below, and Connected is raised only if the state is Open.
                websocket.ConnectAsync(webSocketUri, cancelToken).Wait();
                if (websocket.State == WebSocketState.Open)
                {
                    _logger.LogInfo("Connected.", _source);
                    OnConnected(this, websocket);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.Handle(ex);
                ExceptionHelper.ShowUiNotification(errorMessage);
            }
        }

        /// <summary>
        /// The signature matches EventHandler so it can handle Disconnected; it cancels the current
        /// token before closing the socket.
        /// </summary>
        private void StopWebSocket(object sender = null, EventArgs e = null)
        {
            try
            {
                _logger.LogInfo("Stopping...", _source);
                if (websocket == null)
                {
                    return;
                }
                CancelExecutingTasks();
                // A socket still connecting cannot be closed with a handshake, so it is aborted
                // instead; one already closed or aborted is only disposed.
                if (websocket.State == WebSocketState.Connecting)
                {
                    websocket.Abort();
                }
                else if (websocket.State is WebSocketState.Open or WebSocketState.CloseReceived or WebSocketState.CloseSent)
                {
                    // Closes with a handshake, waiting with no timeout.
                    websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, String.Empty, CancellationToken.None).Wait();
                }
                websocket.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.Handle(ex);
                ExceptionHelper.ShowUiNotification(errorMessage);
            }
        }

        private void CancelExecutingTasks()
        {
            cancelTokenSource.Cancel();
        }

        private void StartExecuteTasks()
        {
            // Because cancelToken is read from the field on each pass, a reconnect that replaced
            // the source keeps the loop alive; Dispose cancels the current source, which ends the
            // loop at its next check.
            Task.Run(async () =>
            {
                while (true)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    CheckConnection();
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }, cancelToken);
        }

        private void CheckConnection()
        {
            int delaySeconds;
            bool isConnectionOpened = false;
            // Loops until the socket is Open. If the network is down, it waits 10 s. If the socket
            // is neither Open nor Connecting, it signals a disconnect, reconnects and waits 5 s.
            // While the socket is Connecting, it checks again at once.
            do
            {
                cancelToken.ThrowIfCancellationRequested();
                if (!CheckIsNetworkConnected())
                {
                    isConnectionOpened = false;
                    _logger.LogError("PC network disconnected", _source);
                    delaySeconds = 10;
                }
                else if (websocket.State != WebSocketState.Open && websocket.State != WebSocketState.Connecting)
                {
                    isConnectionOpened = false;
                    delaySeconds = 5;
                    _logger.LogInfo($"WebSocket connection status: '{websocket.State}'", _source);
                    // After a failed first connect, isPreviousConnected is false, so this raises
                    // nothing and StartWebSocket simply tries again.
                    OnDisconnected(this, EventArgs.Empty);
                    _logger.LogInfo("Trying to reconnect...", _source);
                    StartWebSocket();
                }
                else
                {
                    delaySeconds = 0;
                    isConnectionOpened = websocket.State == WebSocketState.Open;
                }
                Task.Delay(TimeSpan.FromSeconds(delaySeconds)).Wait();
            } while (!isConnectionOpened);
        }

        private bool CheckIsNetworkConnected()
        {
            // Reflects only the local machine's connection state, not whether the server can be
            // reached.
            return InternetGetConnectedState(out _, 0);
        }

        private void OnConnected(object sender, System.Net.WebSockets.WebSocket webSocket)
        {
            // Stops repeated Open states from calling rpcService.Start more than once per
            // connection.
            if (isPreviousConnected)
            {
                return;
            }
            isPreviousConnected = true;
            var args = new ConnectionEventArgs { WebSocket = webSocket };
            Connected?.Invoke(sender, args);
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            if (!isPreviousConnected)
            {
                return;
            }
            isPreviousConnected = false;
            Disconnected?.Invoke(sender, e);
        }
    }
}
