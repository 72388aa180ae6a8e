// Stand-in for the StreamDock application and the grandMA3 console, which are not on the machines where
// this plugin is built and tried. It is neither of them: it plays only the part the plugin needs.
//   dotnet run --project stubs/StreamDockHost -- <path of the built VelbeLia.dll>
// - starts the plugin as StreamDock does and prints each message that reaches it (<-) or that it sends (->);
// - sends each line of its standard input to the plugin as one event; the end of the input closes the socket;
// - serves the property inspector at http://127.0.0.1:<port>/propertyinspector.html?context=<context>
//   and relays between that page and the plugin;
// - prints each OSC packet that reaches UDP 127.0.0.1:8000, where the console would listen.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var pluginDll = Path.GetFullPath(args[0]);
var osc = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8000));

var free = new TcpListener(IPAddress.Loopback, 0);
free.Start();
var port = ((IPEndPoint)free.LocalEndpoint).Port;
free.Stop();

var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
Console.WriteLine($"StreamDock stand-in on port {port}");

var sendLock = new SemaphoreSlim(1, 1);
var actionInfo = new ConcurrentDictionary<string, JsonObject>(); // context -> last willAppear / didReceiveSettings
var pages = new ConcurrentDictionary<string, WebSocket>();        // context -> its property inspector
var pluginSocket = new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously);

_ = Task.Run(PrintOscAsync);
_ = Task.Run(AcceptAsync);

var plugin = Process.Start("dotnet", [pluginDll, "-port", port.ToString(), "-pluginUUID", Guid.NewGuid().ToString("N"),
    "-registerEvent", "registerPlugin", "-info", """{"application":{"platform":"stand-in"}}"""]);
var toPlugin = await pluginSocket.Task;

while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    try
    {
        if (JsonNode.Parse(line) is JsonObject e && e["event"]?.ToString() is "willAppear" or "didReceiveSettings")
            actionInfo[e["context"]?.ToString() ?? ""] = e;
    }
    catch (System.Text.Json.JsonException) { } // sent as it is all the same
    await SendAsync(toPlugin, line);
}

await toPlugin.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "end of input", CancellationToken.None);
await plugin.WaitForExitAsync();

async Task AcceptAsync()
{
    while (true)
    {
        var request = await http.GetContextAsync();
        if (request.Request.IsWebSocketRequest)
            _ = Task.Run(() => ConnectionAsync(request));
        else
            ServePage(request);
    }
}

void ServePage(HttpListenerContext request)
{
    if (request.Request.Url?.AbsolutePath != "/propertyinspector.html")
    {
        request.Response.StatusCode = 404;
        request.Response.Close();
        return;
    }

    var context = request.Request.QueryString["context"] ?? "";
    var info = actionInfo.GetValueOrDefault(context)?.ToJsonString() ?? "{}";
    var page = File.ReadAllText(Path.Combine(Path.GetDirectoryName(pluginDll)!, "propertyinspector.html")) +
        $"<script>connectElgatoStreamDeckSocket({port}, {JsonValue.Create(context).ToJsonString()}, \"registerPropertyInspector\", \"{{}}\", {JsonValue.Create(info).ToJsonString()});</script>";
    request.Response.ContentType = "text/html; charset=utf-8";
    request.Response.Close(Encoding.UTF8.GetBytes(page), false);
}

async Task ConnectionAsync(HttpListenerContext request)
{
    var socket = (await request.AcceptWebSocketAsync(null)).WebSocket;
    while (await ReceiveAsync(socket) is { } text)
    {
        Console.WriteLine("<- " + text);
        if (JsonNode.Parse(text) is not JsonObject e) continue;

        var context = e["context"]?.ToString() ?? e["uuid"]?.ToString() ?? "";
        var info = actionInfo.GetValueOrDefault(context);
        JsonObject KnobEvent(string name) => new() { ["event"] = name, ["action"] = info?["action"]?.DeepClone(), ["context"] = context, ["device"] = info?["device"]?.DeepClone() };

        switch (e["event"]?.ToString())
        {
            case "registerPlugin":
                pluginSocket.SetResult(socket);
                break;
            case "registerPropertyInspector":
                pages[context] = socket;
                await SendAsync(await pluginSocket.Task, KnobEvent("propertyInspectorDidAppear").ToJsonString());
                break;
            case "sendToPlugin":
                await SendAsync(await pluginSocket.Task, text);
                break;
            case "setSettings":
                var settings = KnobEvent("didReceiveSettings");
                settings["payload"] = new JsonObject { ["settings"] = e["payload"]?.DeepClone() };
                actionInfo[context] = settings;
                await SendAsync(await pluginSocket.Task, settings.ToJsonString());
                break;
            case "sendToPropertyInspector":
                if (pages.TryGetValue(context, out var page))
                    await SendAsync(page, text);
                break;
        }
    }
}

async Task<string?> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[16 * 1024];
    using var message = new MemoryStream();
    WebSocketReceiveResult received;
    do
    {
        received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        message.Write(buffer, 0, received.Count);
    } while (!received.EndOfMessage);
    return received.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(message.ToArray());
}

async Task SendAsync(WebSocket socket, string text)
{
    Console.WriteLine("-> " + text);
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

async Task PrintOscAsync()
{
    while (true)
    {
        var packet = (await osc.ReceiveAsync()).Buffer;
        var at = 0;
        var address = ReadOscString(packet, ref at);
        var tags = ReadOscString(packet, ref at);
        var values = new List<object>();
        foreach (var tag in tags.Skip(1))
        {
            switch (tag)
            {
                case 'i': values.Add(BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(at))); at += 4; break;
                case 'f': values.Add(BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(at))); at += 4; break;
                case 's': values.Add(ReadOscString(packet, ref at)); break;
                default: values.Add(tag == 'T'); break; // T and F carry no bytes
            }
        }
        Console.WriteLine($"OSC {address} {tags} {string.Join(" ", values)}");
    }
}

static string ReadOscString(byte[] packet, ref int at)
{
    var end = Array.IndexOf(packet, (byte)0, at);
    var text = Encoding.ASCII.GetString(packet, at, end - at);
    at = (end + 4) & ~3;
    return text;
}
