// Stand-in for the QR-menu payment service: a WebSocket server on loopback that the plugin connects
// to. It refuses (401) a connection without the right auth header, sends each JSON-RPC request typed
// on standard input to the plugin, prints every message of the plugin, answers the plugin's own
// requests, and closes the connection on the line "drop".
// Usage: QrMenuService <url, e.g. http://127.0.0.1:18080/> <auth header name> <auth header value>
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var (url, headerName, headerValue) = (args[0], args[1], args[2]);
var listener = new HttpListener();
listener.Prefixes.Add(url);
listener.Start();
Console.WriteLine($"QR-menu stand-in listening on {url}");

WebSocket socket = null;
var sending = new SemaphoreSlim(1);
var soldOut = new SortedSet<string>();
var nextId = 0;

_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await listener.GetContextAsync();
        if (!context.Request.IsWebSocketRequest || context.Request.Headers[headerName] != headerValue)
        {
            Console.WriteLine($"Refused a connection: {(context.Request.IsWebSocketRequest ? "wrong or missing auth header" : "not a WebSocket request")}");
            context.Response.StatusCode = context.Request.IsWebSocketRequest ? 401 : 400;
            context.Response.Close();
            continue;
        }
        socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        Console.WriteLine("Plugin connected");
        _ = Receive(socket);
    }
});

string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (line.Trim() == "drop")
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "drop", CancellationToken.None);
            Console.WriteLine("Connection dropped");
        }
        else if (line.Trim().Length > 0)
        {
            var request = JsonNode.Parse(line).AsObject();
            request["jsonrpc"] ??= "2.0";
            request["id"] ??= ++nextId;
            await Send(socket, request.ToJsonString());
            Console.WriteLine($"Sent: {request.ToJsonString()}");
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"Failed: {e.Message}");
    }
}

async Task Receive(WebSocket webSocket)
{
    var buffer = new byte[64 * 1024];
    try
    {
        while (webSocket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (webSocket.State == WebSocketState.CloseReceived)
                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            var text = Encoding.UTF8.GetString(message.ToArray());
            Console.WriteLine($"Received: {text}");
            var received = JsonNode.Parse(text).AsObject();
            if (received["method"] != null && received["id"] != null)
                await Send(webSocket, Answer(received).ToJsonString());
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"Connection failed: {e.Message}");
    }
    webSocket.Dispose();
    Console.WriteLine("Plugin disconnected");
}

// Keeps the stop list that the plugin sends and answers with the products now sold out.
JsonObject Answer(JsonObject request)
{
    var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"].DeepClone() };
    if (request["method"].GetValue<string>() != "sync-stop-list")
    {
        answer["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
        return answer;
    }
    var parameters = request["params"];
    var list = parameters is JsonArray array ? array[0] : parameters;
    foreach (var item in list["items"].AsArray())
    {
        var id = item["id"].GetValue<string>();
        if (item["soldOut"].GetValue<bool>()) soldOut.Add(id);
        else soldOut.Remove(id);
    }
    answer["result"] = new JsonObject { ["soldOut"] = new JsonArray(soldOut.Select(id => (JsonNode)id).ToArray()) };
    Console.WriteLine($"Answered: {answer.ToJsonString()}");
    return answer;
}

async Task Send(WebSocket webSocket, string text)
{
    await sending.WaitAsync();
    try
    {
        await webSocket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sending.Release();
    }
}
