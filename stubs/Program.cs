// Stand-in for the outside programs that the agent talks to, on one port of 127.0.0.1. It is not
// those programs; it does just what the agent's jobs need of them and prints what it gets:
//   the chat manager: WebSocket "/" (answers "init" from INIT_JSON), POST /agent (hands a MessageAgent to the agents);
//   the seller chat push socket: WebSocket /socket.io/ (Engine.IO 3 / Socket.IO 2 text frames);
//   the seller chat API: POST /webchat/api/v1.2/messages and /webchat/api/v1.2/images;
//   the buyer side: POST /shopee/buyer (pushes a message content to the logged-in sellers), POST /shopee/close;
//   the backend's file server: GET /file/NAME from FILES_DIR;
//   the bot engine: POST /bot.
// Usage: Stubs PORT INIT_JSON FILES_DIR [SESSION_JSON ...]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var baseUrl = $"http://127.0.0.1:{port}/";
var init = JsonNode.Parse(File.ReadAllText(args[1]))!;
init["Cfg"]!["BaseUrl"] = baseUrl;
var files = Path.GetFullPath(args[2]);
var sessions = args.Skip(3).Select(f => JsonNode.Parse((string)JsonNode.Parse(File.ReadAllText(f))!["data"]!)!).ToList();
var agents = new ConcurrentDictionary<WebSocket, string>();
var sellers = new ConcurrentDictionary<WebSocket, JsonNode>();
var images = new ConcurrentDictionary<long, byte[]>();
var sendLock = new SemaphoreSlim(1);
long lastId = 1000;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(baseUrl);
var app = builder.Build();
app.UseWebSockets();

async Task Send(WebSocket ws, string text)
{
    await sendLock.WaitAsync();
    try
    {
        if (ws.State == WebSocketState.Open) await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
    }
    catch (WebSocketException) { }
    finally { sendLock.Release(); }
}

async Task Receive(WebSocket ws, Func<string, Task> onFrame)
{
    var buffer = new byte[1 << 16];
    try
    {
        while (true)
        {
            using var frame = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, default);
                frame.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            if (r.MessageType == WebSocketMessageType.Close) break;
            await onFrame(Encoding.UTF8.GetString(frame.ToArray()));
        }
    }
    catch (WebSocketException) { }
}

// Pushes a message content to the sockets logged in with this session, or to all with null.
async Task Push(JsonNode? session, JsonObject content)
{
    content["id"] ??= Interlocked.Increment(ref lastId).ToString();
    var message = new JsonObject { ["message_id"] = (string)content["id"]!, ["message_type"] = "message", ["message_content"] = content.ToJsonString() };
    foreach (var (ws, s) in sellers)
    {
        if (session == null || s == session) await Send(ws, "42" + new JsonArray("message", message.DeepClone()).ToJsonString());
    }
}

JsonNode? Authorized(HttpRequest rq) => sessions.FirstOrDefault(s => rq.Headers.Authorization.ToString() == "Bearer " + (string)s["token"]!);

async Task<JsonNode> Body(HttpRequest rq) => JsonNode.Parse(await new StreamReader(rq.Body).ReadToEndAsync())!;

app.Map("/", async (HttpContext ctx) =>
{
    var id = ctx.Request.Cookies["accountId"];
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    Console.WriteLine($"manager: agent {id} connected");
    agents[ws] = id;
    await Receive(ws, async frame =>
    {
        Console.WriteLine($"manager <- {frame}");
        var msg = JsonNode.Parse(frame)!;
        if ((string)msg["cmd"]! == "init")
        {
            await Send(ws, new JsonObject { ["accountId"] = msg["accountId"]!.DeepClone(), ["cmd"] = "init", ["data"] = init.DeepClone() }.ToJsonString());
        }
    });
    agents.TryRemove(ws, out _);
});

app.MapPost("/agent", async (HttpRequest rq) =>
{
    var body = (await Body(rq)).ToJsonString();
    Console.WriteLine($"manager -> {body}");
    foreach (var ws in agents.Keys) await Send(ws, body);
});

app.Map("/socket.io/", async (HttpContext ctx) =>
{
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    Console.WriteLine("push: connected");
    await Send(ws, "0{\"sid\":\"" + Guid.NewGuid() + "\",\"upgrades\":[],\"pingInterval\":25000,\"pingTimeout\":60000}");
    await Send(ws, "40");
    await Receive(ws, async frame =>
    {
        Console.WriteLine($"push <- {frame}");
        // Each "2" ping gets its "3" pong, as an Engine.IO 3 server sends, but nothing here times
        // a socket out: an Engine.IO 3 server closes a socket when no ping arrives within
        // pingInterval plus pingTimeout after the last one, while this one keeps a silent socket
        // open until it closes itself.
        if (frame == "2")
        {
            await Send(ws, "3");
        }
        else if (frame.StartsWith("420"))
        {
            var login = JsonNode.Parse(frame[3..])![1]!;
            var session = sessions.FirstOrDefault(s => (string)s["p_token"]! == (string)login["token"]! && (string)s["user"]!["uid"]! == (string)login["account_id"]!);
            if (session != null) sellers[ws] = session;
            await Send(ws, session == null ? "430[\"\"]" : $"430[\"{(string)login["account_id"]!}\"]");
        }
    });
    sellers.TryRemove(ws, out _);
    Console.WriteLine("push: closed");
});

app.MapPost("/shopee/buyer", async (HttpRequest rq) => await Push(null, (JsonObject)await Body(rq)));

app.MapPost("/shopee/close", async () =>
{
    foreach (var ws in sellers.Keys)
    {
        await sendLock.WaitAsync();
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by stand-in", default); }
        catch (WebSocketException) { }
        finally { sendLock.Release(); }
    }
});

app.MapPost("/webchat/api/v1.2/messages", async (HttpRequest rq) =>
{
    var session = Authorized(rq);
    if (session == null) return Results.Unauthorized();
    var body = await Body(rq);
    Console.WriteLine($"api send {body.ToJsonString()}");
    var id = Interlocked.Increment(ref lastId).ToString();
    var user = session["user"]!;
    await Push(session, new JsonObject
    {
        ["id"] = id,
        ["shop_id"] = user["shop_Id"]?.DeepClone(),
        ["from_id"] = user["id"]!.DeepClone(),
        ["from_user_name"] = user["name"]?.DeepClone(),
        ["to_id"] = body["to_id"]!.DeepClone(),
        ["type"] = body["type"]!.DeepClone(),
        ["content"] = body["content"]!.DeepClone(),
    });
    return Results.Text(new JsonObject { ["id"] = id, ["request_id"] = body["request_id"]?.DeepClone(), ["to_id"] = body["to_id"]!.DeepClone(), ["type"] = body["type"]!.DeepClone(), ["content"] = body["content"]!.DeepClone() }.ToJsonString(), "application/json");
});

app.MapPost("/webchat/api/v1.2/images", async (HttpRequest rq) =>
{
    if (Authorized(rq) == null) return Results.Unauthorized();
    var file = (await rq.ReadFormAsync()).Files[0];
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    var id = Interlocked.Increment(ref lastId);
    images[id] = bytes.ToArray();
    Console.WriteLine($"api upload {file.FileName} {bytes.Length} bytes");
    var url = $"{baseUrl}shopee/img/{id}";
    return Results.Text(new JsonObject { ["url"] = url, ["thumbnail"] = url, ["url_hash"] = $"hash{id}", ["file_server_id"] = id }.ToJsonString(), "application/json");
});

app.MapGet("/shopee/img/{id}", (long id) => images.TryGetValue(id, out var bytes) ? Results.Bytes(bytes) : Results.NotFound());

app.MapGet("/file/{name}", (string name) => File.Exists(Path.Combine(files, name)) ? Results.File(Path.Combine(files, name)) : Results.NotFound());

app.MapPost("/bot", async (HttpRequest rq) => Console.WriteLine($"bot <- {(await Body(rq)).ToJsonString()}"));

await app.StartAsync();
Console.WriteLine($"stand-in listening on {baseUrl}");
await app.WaitForShutdownAsync();
