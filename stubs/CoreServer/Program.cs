// Stand-in for the LAVIE Wiz desktop Core's local web server (WebApiConfig: localhost:7213/laviewiz/).
// Hub: relays every message between the front-end clients (ws://localhost:7213/laviewiz/) and the
// update-side clients (ws://localhost:7213/laviewiz/proxy), whole messages, each way.
// Web API: answers each IDataApi call (POST /laviewiz/METHOD, GET /laviewiz/PingAsync) from its own
// state: settings and selections set are got back, calls are logged to the file given as argument.
// Usage: dotnet CoreServer.dll [CALL_LOG]   (runs on .NET: Mono's HttpListener cannot accept WebSockets)
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

var log = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "coreserver.log");
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://localhost:7213");
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

var frontEnds = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
var proxies = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
var state = new ConcurrentDictionary<string, JsonNode?>();
state["settings"] = new JsonObject();
state["toast"] = JsonValue.Create(true);

void Log(string line) { lock (log) File.AppendAllText(log, line + "\n"); }

async Task Relay(HttpContext ctx, ConcurrentDictionary<WebSocket, SemaphoreSlim> from, ConcurrentDictionary<WebSocket, SemaphoreSlim> to)
{
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    from[ws] = new SemaphoreSlim(1, 1);
    var buffer = new byte[4096];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            using var msg = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                msg.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            foreach (var (peer, gate) in to)
            {
                await gate.WaitAsync();
                try { await peer.SendAsync(msg.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception) { to.TryRemove(peer, out _); }
                finally { gate.Release(); }
            }
        }
    }
    catch (Exception) { }
    finally { from.TryRemove(ws, out _); }
}

app.Map("/laviewiz/proxy", ctx => Relay(ctx, proxies, frontEnds));
app.Map("/laviewiz", async ctx =>
{
    if (ctx.WebSockets.IsWebSocketRequest) await Relay(ctx, frontEnds, proxies);
    else ctx.Response.StatusCode = 404;
});
app.MapGet("/laviewiz/PingAsync", () => { Log("PingAsync"); return "LAVIE Wiz Core"; });
app.MapPost("/laviewiz/{method}", async (string method, HttpRequest req) =>
{
    var body = await new StreamReader(req.Body).ReadToEndAsync();
    var p = string.IsNullOrEmpty(body) ? new JsonObject() : JsonNode.Parse(body)!.AsObject();
    Log($"{method} {body}");
    JsonNode Blocks() => new JsonArray(new JsonObject { ["Block"] = p["block"]?.GetValue<int>() ?? 0, ["Updaters"] = new JsonArray(),
        ["Selections"] = state.GetValueOrDefault($"selections{p["block"]?.GetValue<int>() ?? 0}")?.DeepClone() ?? new JsonArray() });
    JsonNode? answer = method switch
    {
        "GetUserSettings" => state["settings"]?.DeepClone(),
        "SetUserSettings" => (state["settings"] = p["settings"]?.DeepClone()) != null,
        "SetUpdateInfoSelections" => (state[$"selections{p["block"]?.GetValue<int>()}"] = p["selections"]?.DeepClone()) != null,
        "GetUpdateInfoBlock" or "StartUpdate" => Blocks(),
        "IsOSToastEnable" => state["toast"]?.DeepClone(),
        "CancelUpdate" or "SendActivityInfo" or "Reboot" or "StartGiftAction" => true,
        _ => null,
    };
    return answer == null ? Results.NotFound() : Results.Content(answer.ToJsonString(), "application/json");
});
app.Run();
