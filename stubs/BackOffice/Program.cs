// Stand-in for the back-office REST server that the plugin reads products' cooking places from:
// resto/api/auth (login and lowercase hex SHA-1 of the password), logout, and
// v2/entities/products/list?ids=.. (needs a live session key cookie), with products from the
// front's data file.
// Usage: BackOffice <url, e.g. http://127.0.0.1:18081/> <login> <password> <front data file>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var (url, login, password, dataFile) = (args[0], args[1], args[2], args[3]);
var passwordHash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();
var products = JsonNode.Parse(File.ReadAllText(dataFile))["products"].AsArray();
var sessions = new ConcurrentDictionary<string, bool>();

var listener = new HttpListener();
listener.Prefixes.Add(url);
listener.Start();
Console.WriteLine($"Back-office stand-in listening on {url}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var (status, body) = request.Url.AbsolutePath.TrimEnd('/') switch
    {
        "/resto/api/auth" when request.QueryString["login"] == login && request.QueryString["pass"] == passwordHash
            => (200, StartSession()),
        "/resto/api/auth" => (401, "Wrong login or password"),
        "/resto/api/logout" when sessions.TryRemove(request.QueryString["key"] ?? "", out _) => (200, ""),
        "/resto/api/logout" => (401, "No such session"),
        "/resto/api/v2/entities/products/list" when sessions.ContainsKey(request.Cookies["key"]?.Value ?? "")
            => (200, ProductList(request.QueryString.GetValues("ids") ?? [])),
        "/resto/api/v2/entities/products/list" => (401, "Not logged in"),
        _ => (404, "Not found"),
    };
    Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

string StartSession()
{
    var key = Guid.NewGuid().ToString();
    sessions[key] = true;
    return key;
}

string ProductList(string[] ids) =>
    new JsonArray(products
        .Where(p => ids.Contains(p["id"].GetValue<string>(), StringComparer.OrdinalIgnoreCase))
        .Select(p => (JsonNode)new JsonObject { ["id"] = p["id"].GetValue<string>(), ["name"] = p["name"].GetValue<string>(), ["placeType"] = p["cookingPlaceType"].GetValue<string>() })
        .ToArray()).ToJsonString();
